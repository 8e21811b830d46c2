// Stand-in for the Floater Typist app (Float.exe), which is not in this repository. Setup embeds
// this exe as its Float.exe payload, so that installing, the shortcuts and launching can be tried.
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main() {
        Form window = new Form();
        window.Text = "Floater Typist";
        window.ClientSize = new Size(420, 160);
        Label note = new Label();
        note.Dock = DockStyle.Fill;
        note.TextAlign = ContentAlignment.MiddleCenter;
        note.Text = "This window stands in for the Floater Typist app, which setup installs.";
        window.Controls.Add(note);
        Application.Run(window);
    }
}
