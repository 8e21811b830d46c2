using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// The header banner of setup: a sailboat on the water beside the app's name, drawn in code so
/// that setup needs no image files. ShowSuccess switches it to the installed state.
/// </summary>
internal sealed class FloatSetupArtwork : Control {
    private bool showSuccess;

    public FloatSetupArtwork() {
        // Double-buffered and redrawn whole on resize, since every shape depends on the size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Margin = Padding.Empty;
    }

    public bool ShowSuccess {
        get { return showSuccess; }
        set {
            showSuccess = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        Rectangle bounds = ClientRectangle;
        // LinearGradientBrush throws on an empty rectangle, as while the layout is still sizing.
        if (bounds.Width == 0 || bounds.Height == 0) return;
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (LinearGradientBrush sky = new LinearGradientBrush(bounds, Color.FromArgb(35, 105, 130), Color.FromArgb(48, 132, 155), LinearGradientMode.ForwardDiagonal)) {
            graphics.FillRectangle(sky, bounds);
        }

        int waterline = bounds.Height - 40;
        using (GraphicsPath water = new GraphicsPath())
        using (SolidBrush waterBrush = new SolidBrush(Color.FromArgb(60, Color.White))) {
            water.AddBezier(0, waterline, bounds.Width / 3, waterline - 14, bounds.Width * 2 / 3, waterline + 14, bounds.Width, waterline);
            water.AddLine(bounds.Width, bounds.Height, 0, bounds.Height);
            water.CloseFigure();
            graphics.FillPath(waterBrush, water);
        }

        int boat = 80;
        using (SolidBrush white = new SolidBrush(Color.White))
        using (Font title = new Font("Segoe UI Semibold", 22F)) {
            graphics.FillPolygon(white, new Point[] { new Point(boat - 36, waterline - 10), new Point(boat + 36, waterline - 10), new Point(boat + 24, waterline + 6), new Point(boat - 24, waterline + 6) });
            graphics.FillPolygon(white, new Point[] { new Point(boat + 3, waterline - 92), new Point(boat + 3, waterline - 16), new Point(boat + 40, waterline - 16) });
            graphics.FillPolygon(white, new Point[] { new Point(boat - 3, waterline - 76), new Point(boat - 3, waterline - 16), new Point(boat - 30, waterline - 16) });
            graphics.DrawString("Floater Typist", title, white, 150, waterline - 86);
        }

        if (showSuccess) {
            // The installed state: a check mark in a ring at the right of the banner.
            Rectangle ring = new Rectangle(bounds.Width - 110, waterline - 94, 64, 64);
            using (Pen pen = new Pen(Color.White, 5F)) {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                graphics.DrawEllipse(pen, ring);
                graphics.DrawLines(pen, new Point[] { new Point(ring.X + 18, ring.Y + 33), new Point(ring.X + 28, ring.Y + 43), new Point(ring.X + 47, ring.Y + 22) });
            }
        }
    }
}
