/*
 * Runs the per-user install and uninstall for Floater Typist from one fixed-size WinForms dialog.
 * The constructor builds the layout and prefills the folder box from the registered install
 * location or a default. It also wires a BackgroundWorker. InstallClicked checks and probes the
 * chosen folder on the UI thread, then passes an InstallJob to InstallWorker, which copies
 * embedded resources, creates shortcuts and writes the HKCU uninstall entry while ProgressChanged
 * updates the UI. InstallCompleted either restores the inputs after an error or turns the dialog
 * into a finished screen whose main button launches the app and closes. The static Uninstall path
 * shares only the registry key and file names: it removes shortcuts, starts a hidden PowerShell
 * helper to delete the files after this process exits, and deletes the key.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class FloatSetupForm : Form {
    /// <summary>
    /// Install writes values under this HKCU key, GetSuggestedInstallDirectory and Uninstall read
    /// its InstallLocation, and Uninstall deletes it by the literal subkey name "Float", so its
    /// last segment must stay in step with that literal.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Float";
    /// <summary>
    /// Written to the uninstall entry as DisplayVersion.
    /// </summary>
    private const string AppVersion = "1.0.1";

    private readonly FloatSetupArtwork artwork = new FloatSetupArtwork();
    private readonly Label heading = new Label();
    private readonly Label description = new Label();
    private readonly Label locationLabel = new Label();
    private readonly TextBox locationInput = new TextBox();
    private readonly Button browseButton = new Button();
    private readonly Label locationHint = new Label();
    private readonly CheckBox desktopShortcut = new CheckBox();
    private readonly CheckBox launchAfterInstall = new CheckBox();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label status = new Label();
    private readonly Button installButton = new Button();
    private readonly Button closeButton = new Button();
    private readonly BackgroundWorker worker = new BackgroundWorker();
    /// <summary>
    /// Set only by InstallCompleted after a successful run; from then on InstallClicked launches
    /// and closes instead of installing again.
    /// </summary>
    private bool installed;

    public FloatSetupForm() {
        Text = "Floater Typist Setup";
        StartPosition = FormStartPosition.CenterScreen;
        // Equal client, minimum and maximum sizes together with FixedDialog keep the window from
        // being resized.
        ClientSize = new Size(660, 560);
        MinimumSize = new Size(660, 560);
        MaximumSize = new Size(660, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.White;
        ForeColor = Color.FromArgb(44, 65, 76);
        Font = new Font("Segoe UI", 9F);
        // Layout sizes below are in 96-DPI pixels and are scaled from that baseline on higher-DPI
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);

        // Reuses the icon of the running setup executable; when none is returned the form keeps
        // its default icon.
        Icon exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (exeIcon != null) Icon = exeIcon;

        BuildLayout();
        // When an earlier install is registered, its folder is suggested, so running setup again
        // updates that copy in place.
        locationInput.Text = GetSuggestedInstallDirectory();

        // ReportProgress throws unless this is enabled, and InstallWorker reports at 28, 56, 82
        // and 100.
        worker.WorkerReportsProgress = true;
        worker.DoWork += InstallWorker;
        worker.ProgressChanged += ProgressChanged;
        worker.RunWorkerCompleted += InstallCompleted;
        // The Cancel button is disabled during install, but the title-bar close button and Alt+F4
        // still raise FormClosing, so this handler blocks closing until the worker finishes.
        FormClosing += delegate(object sender, FormClosingEventArgs e) {
            if (worker.IsBusy) {
                e.Cancel = true;
                status.Text = "Please wait while Floater Typist finishes installing…";
            }
        };
    }

    /// <summary>
    /// The outer grid has a fixed 164-pixel artwork row, a content row that takes the remaining
    /// height, and a fixed 72-pixel footer.
    /// </summary>
    private void BuildLayout() {
        TableLayoutPanel shell = new TableLayoutPanel();
        shell.Dock = DockStyle.Fill;
        shell.ColumnCount = 1;
        shell.RowCount = 3;
        shell.Margin = Padding.Empty;
        shell.Padding = Padding.Empty;
        shell.BackColor = Color.White;
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 164F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));

        artwork.Dock = DockStyle.Fill;
        shell.Controls.Add(artwork, 0, 0);
        shell.Controls.Add(BuildContent(), 0, 1);
        shell.Controls.Add(BuildFooter(), 0, 2);
        Controls.Add(shell);
        // Enter presses Install (later Finish); Escape presses Cancel, whose Close call still
        // passes through the FormClosing guard.
        AcceptButton = installButton;
        CancelButton = closeButton;
    }

    /// <summary>
    /// Eight stacked rows, filled in order by the row index in each Controls.Add call: heading,
    /// description, label, folder row, hint, options, progress and status.
    /// </summary>
    private Control BuildContent() {
        TableLayoutPanel panel = new TableLayoutPanel();
        panel.Dock = DockStyle.Fill;
        panel.ColumnCount = 1;
        panel.RowCount = 8;
        panel.Padding = new Padding(38, 18, 38, 8);
        panel.BackColor = Color.White;
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 23F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
        // Only the last row stretches, so the status text gets whatever height is left.
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        heading.Text = "Choose where Floater Typist should live.";
        heading.Font = new Font("Segoe UI Semibold", 17F);
        heading.ForeColor = Color.FromArgb(35, 105, 130);
        heading.Dock = DockStyle.Fill;
        heading.TextAlign = ContentAlignment.MiddleLeft;
        panel.Controls.Add(heading, 0, 0);

        description.Text = "Pick an install folder. The suggested location is just for your Windows account and usually needs no administrator access.";
        description.ForeColor = Color.FromArgb(83, 104, 117);
        description.Dock = DockStyle.Fill;
        description.TextAlign = ContentAlignment.MiddleLeft;
        description.AutoEllipsis = true;
        panel.Controls.Add(description, 0, 1);

        locationLabel.Text = "Installation folder";
        locationLabel.Font = new Font("Segoe UI Semibold", 9F);
        locationLabel.ForeColor = Color.FromArgb(47, 70, 82);
        locationLabel.Dock = DockStyle.Fill;
        locationLabel.TextAlign = ContentAlignment.MiddleLeft;
        panel.Controls.Add(locationLabel, 0, 2);

        TableLayoutPanel locationRow = new TableLayoutPanel();
        locationRow.Dock = DockStyle.Fill;
        locationRow.ColumnCount = 2;
        locationRow.RowCount = 1;
        locationRow.Margin = Padding.Empty;
        locationRow.Padding = Padding.Empty;
        locationRow.BackColor = Color.White;
        locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Browse gets a fixed 104-pixel column and the text box fills the rest of the width.
        locationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104F));

        locationInput.Dock = DockStyle.Fill;
        locationInput.Font = new Font("Segoe UI", 9.5F);
        locationInput.Margin = new Padding(0, 3, 10, 3);
        locationInput.BorderStyle = BorderStyle.FixedSingle;
        locationInput.AccessibleName = "Installation folder";
        locationRow.Controls.Add(locationInput, 0, 0);

        browseButton.Text = "Browse…";
        browseButton.Dock = DockStyle.Fill;
        browseButton.Margin = new Padding(0, 1, 0, 1);
        StyleButton(browseButton, Color.FromArgb(240, 247, 249), Color.FromArgb(48, 92, 108), false);
        browseButton.Click += BrowseClicked;
        locationRow.Controls.Add(browseButton, 1, 0);
        panel.Controls.Add(locationRow, 0, 3);

        locationHint.Text = "Choose a folder your account can write to. Protected Windows folders may need administrator permission.";
        locationHint.ForeColor = Color.FromArgb(111, 132, 144);
        locationHint.Dock = DockStyle.Fill;
        locationHint.TextAlign = ContentAlignment.MiddleLeft;
        locationHint.AutoEllipsis = true;
        panel.Controls.Add(locationHint, 0, 4);

        FlowLayoutPanel optionsPanel = new FlowLayoutPanel();
        optionsPanel.Dock = DockStyle.Fill;
        optionsPanel.FlowDirection = FlowDirection.LeftToRight;
        optionsPanel.WrapContents = false;
        optionsPanel.Margin = Padding.Empty;
        optionsPanel.Padding = Padding.Empty;
        optionsPanel.BackColor = Color.White;

        desktopShortcut.Text = "Create a desktop shortcut";
        desktopShortcut.Checked = true;
        desktopShortcut.AutoSize = true;
        desktopShortcut.Margin = new Padding(0, 4, 24, 0);
        desktopShortcut.ForeColor = Color.FromArgb(64, 86, 98);
        optionsPanel.Controls.Add(desktopShortcut);

        launchAfterInstall.Text = "Launch Floater Typist when I finish";
        launchAfterInstall.Checked = true;
        launchAfterInstall.AutoSize = true;
        launchAfterInstall.Margin = new Padding(0, 4, 0, 0);
        launchAfterInstall.ForeColor = Color.FromArgb(64, 86, 98);
        // Hidden until a successful install; InstallCompleted then hides the desktop-shortcut box
        // and shows this one in the same flow panel.
        launchAfterInstall.Visible = false;
        optionsPanel.Controls.Add(launchAfterInstall);
        panel.Controls.Add(optionsPanel, 0, 5);

        // Range 0–100 matches the percentages InstallWorker reports; the bar appears only once an
        // install starts.
        progress.Dock = DockStyle.Fill;
        progress.Margin = new Padding(0, 2, 0, 0);
        progress.Style = ProgressBarStyle.Continuous;
        progress.Minimum = 0;
        progress.Maximum = 100;
        progress.Visible = false;
        panel.Controls.Add(progress, 0, 6);

        status.Text = "Floater Typist will be installed per user. No restart is needed.";
        status.ForeColor = Color.FromArgb(104, 129, 143);
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.TopLeft;
        status.AutoEllipsis = true;
        status.Padding = new Padding(0, 8, 0, 0);
        panel.Controls.Add(status, 0, 7);
        return panel;
    }

    private Control BuildFooter() {
        Panel footer = new Panel();
        footer.Dock = DockStyle.Fill;
        footer.BackColor = Color.FromArgb(248, 251, 252);
        footer.Padding = new Padding(26, 12, 28, 12);

        Panel divider = new Panel();
        divider.Dock = DockStyle.Top;
        divider.Height = 1;
        divider.BackColor = Color.FromArgb(228, 237, 240);
        // The divider is docked to the top edge and the actions panel to the right edge of the
        // padded footer.
        footer.Controls.Add(divider);

        FlowLayoutPanel actions = new FlowLayoutPanel();
        actions.Dock = DockStyle.Right;
        actions.Width = 250;
        // Right-to-left flow puts the first-added Install button at the right edge with Cancel to
        // its left.
        actions.FlowDirection = FlowDirection.RightToLeft;
        actions.WrapContents = false;
        actions.Margin = Padding.Empty;
        actions.Padding = Padding.Empty;
        actions.BackColor = Color.Transparent;

        installButton.Text = "Install Floater Typist";
        installButton.Size = new Size(136, 40);
        installButton.Margin = new Padding(10, 0, 0, 0);
        StyleButton(installButton, Color.FromArgb(48, 132, 155), Color.White, true);
        installButton.Click += InstallClicked;
        actions.Controls.Add(installButton);

        closeButton.Text = "Cancel";
        closeButton.Size = new Size(94, 40);
        closeButton.Margin = new Padding(0);
        StyleButton(closeButton, Color.White, Color.FromArgb(64, 86, 98), false);
        // Goes through the FormClosing handler, so it cannot close the form mid-install.
        closeButton.Click += delegate { Close(); };
        actions.Controls.Add(closeButton);
        footer.Controls.Add(actions);
        return footer;
    }

    /// <summary>
    /// Primary buttons get no border and darker teal hover and press shades; the others get a
    /// one-pixel border with light hover shades.
    /// </summary>
    private static void StyleButton(Button button, Color background, Color foreground, bool primary) {
        button.FlatStyle = FlatStyle.Flat;
        button.UseVisualStyleBackColor = false;
        button.BackColor = background;
        button.ForeColor = foreground;
        button.Font = new Font("Segoe UI Semibold", 9F);
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(202, 220, 226);
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(39, 117, 140) : Color.FromArgb(232, 243, 246);
        button.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(32, 101, 122) : Color.FromArgb(220, 237, 241);
    }

    /// <summary>
    /// The dialog opens at the typed folder only when that folder already exists; cancelling leaves
    /// the text box unchanged.
    /// </summary>
    private void BrowseClicked(object sender, EventArgs e) {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
            dialog.Description = "Choose a folder for Floater Typist. Protected Windows folders may require administrator permission.";
            dialog.ShowNewFolderButton = true;
            if (Directory.Exists(locationInput.Text)) dialog.SelectedPath = locationInput.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                locationInput.Text = dialog.SelectedPath;
            }
        }
    }

    private void InstallClicked(object sender, EventArgs e) {
        // After a successful install the same button reads Finish: it optionally starts the app
        // and then closes.
        if (installed) {
            if (launchAfterInstall.Checked) LaunchFloat();
            Close();
            return;
        }

        string installDirectory;
        try {
            // Thrown as ArgumentException so the single catch below shows its message as an
            // information box and puts focus back in the text box.
            if (string.IsNullOrWhiteSpace(locationInput.Text)) throw new ArgumentException("Choose an installation folder first.");
            // Whitespace is trimmed first, then surrounding quotes, and %VAR% references are
            // expanded; for example a pasted "%LOCALAPPDATA%\Apps" with quotes becomes a rooted
            // local app-data path. GetFullPath errors on invalid paths end up in the same catch.
            string expanded = Environment.ExpandEnvironmentVariables(locationInput.Text.Trim().Trim('"'));
            installDirectory = Path.GetFullPath(expanded);
            // An existing file at that path cannot be used as the install folder.
            if (File.Exists(installDirectory)) throw new ArgumentException("The chosen location is a file. Choose a folder instead.");
            // The normalized path is written back so the user sees exactly which folder will be
            // used.
            locationInput.Text = installDirectory;
        } catch (Exception ex) {
            MessageBox.Show(this, ex.Message, "Choose an installation folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
            locationInput.Focus();
            return;
        }

        string suggestedDirectory = Path.GetFullPath(GetSuggestedInstallDirectory());
        try {
            // Probing here, before the worker starts, lets a permission failure offer the
            // suggested folder as a fallback.
            EnsureInstallDirectoryWritable(installDirectory);
        } catch (Exception accessException) {
            // When the folder that failed already is the suggested one, offering it again would be
            // pointless, so the user is only asked to pick another folder.
            if (PathsEqual(installDirectory, suggestedDirectory)) {
                MessageBox.Show(this,
                    "Windows won't let this account install to:\r\n" + installDirectory + "\r\n\r\nChoose another folder your account can write to.\r\n\r\nDetails: " + accessException.Message,
                    "Folder needs permission", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                locationInput.Focus();
                return;
            }

            DialogResult choice = MessageBox.Show(this,
                "Windows won't let this account install to:\r\n" + installDirectory + "\r\n\r\nWould you like to use the suggested per-user folder instead?\r\n" + suggestedDirectory,
                "Folder needs permission", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (choice != DialogResult.Yes) {
                locationInput.Focus();
                return;
            }
            // The fallback folder is probed too, and only a successful probe replaces the chosen
            // directory.
            try {
                EnsureInstallDirectoryWritable(suggestedDirectory);
                installDirectory = suggestedDirectory;
                locationInput.Text = suggestedDirectory;
            } catch (Exception suggestedException) {
                MessageBox.Show(this,
                    "Windows also denied access to the suggested folder:\r\n" + suggestedDirectory + "\r\n\r\nChoose another folder your account can write to.\r\n\r\nDetails: " + suggestedException.Message,
                    "Choose another folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
                locationInput.Focus();
                return;
            }
        }

        // These inputs stay disabled while the worker runs; InstallCompleted re-enables them after
        // an error.
        installButton.Enabled = false;
        closeButton.Enabled = false;
        browseButton.Enabled = false;
        locationInput.Enabled = false;
        desktopShortcut.Enabled = false;
        progress.Value = 0;
        progress.Visible = true;
        status.Text = "Getting Floater Typist ready for its new home…";
        // The worker reads only this job, not the controls, because WinForms controls should not
        // be touched from the worker thread.
        worker.RunWorkerAsync(new InstallJob { InstallDirectory = installDirectory, AddDesktopShortcut = desktopShortcut.Checked });
    }

    /// <summary>
    /// Runs on a worker thread. Before each step, stage is updated, so a failure while creating the
    /// desktop shortcut surfaces as "While creating the desktop shortcut in this folder: …". Any
    /// exception reaches InstallCompleted through e.Error.
    /// </summary>
    private void InstallWorker(object sender, DoWorkEventArgs e) {
        InstallJob job = (InstallJob)e.Argument;
        string directory = job.InstallDirectory;
        string stage = "checking the selected folder";
        try {
            // A running installed copy would hold Float.exe open, and overwriting it would fail.
            if (IsInstalledFloatRunning(Path.Combine(directory, "Float.exe"))) {
                throw new InvalidOperationException("Close Floater Typist before installing or updating it.");
            }
            // Probed again because the folder could have changed since the UI-thread check.
            EnsureInstallDirectoryWritable(directory);

            stage = "copying the Floater Typist app files";
            CopyResource("Float.exe", Path.Combine(directory, "Float.exe"));
            worker.ReportProgress(28, "Placing the Floater Typist app…");
            CopyResource("Float-logo.svg", Path.Combine(directory, "Float-logo.svg"));
            CopyResource("README.txt", Path.Combine(directory, "README.txt"));
            string setupCopyPath = Path.Combine(directory, "Float-Setup.exe");
            // When setup already runs from the install folder, the copy is skipped, because
            // copying a file onto itself fails. Otherwise it overwrites the old copy, and the
            // uninstall entry below points at this copy.
            if (!PathsEqual(Application.ExecutablePath, setupCopyPath)) {
                File.Copy(Application.ExecutablePath, setupCopyPath, true);
            }

            worker.ReportProgress(56, "Making your shortcuts…");
            stage = "creating the Start menu shortcut";
            // The current user's Start menu Programs folder gets a "Floater Typist" subfolder
            // holding the shortcut.
            string startDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Floater Typist");
            Directory.CreateDirectory(startDirectory);
            CreateShortcut(Path.Combine(startDirectory, "Floater Typist.lnk"), Path.Combine(directory, "Float.exe"), "Floater Typist — a calmer way to move text.", Path.Combine(directory, "Float.exe"));
            if (job.AddDesktopShortcut) {
                stage = "creating the desktop shortcut";
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Floater Typist.lnk"), Path.Combine(directory, "Float.exe"), "Floater Typist — a calmer way to move text.", Path.Combine(directory, "Float.exe"));
            }

            worker.ReportProgress(82, "Finishing your shortcuts and app details…");
            stage = "registering Floater Typist with Windows";
            // CreateSubKey opens the key if it already exists, so reinstalling overwrites the same
            // values.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                if (key == null) throw new InvalidOperationException("Windows could not create the Floater Typist uninstall entry.");
                key.SetValue("DisplayName", "Floater Typist");
                key.SetValue("DisplayVersion", AppVersion);
                key.SetValue("Publisher", "Example Publisher");
                key.SetValue("InstallLocation", directory);
                key.SetValue("DisplayIcon", Path.Combine(directory, "Float.exe"));
                // The path is quoted so a folder with spaces still forms one argument before
                // /uninstall.
                key.SetValue("UninstallString", "\"" + setupCopyPath + "\" /uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            // Remove the pre-rename shortcuts.
            string legacyStartDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Float");
            DeleteIfExists(Path.Combine(legacyStartDirectory, "Float.lnk"));
            // The old Start menu folder is removed only when nothing else is left in it.
            if (Directory.Exists(legacyStartDirectory) && Directory.GetFileSystemEntries(legacyStartDirectory).Length == 0) {
                Directory.Delete(legacyStartDirectory);
            }
            DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Float.lnk"));
            worker.ReportProgress(100, "Floater Typist is installed and ready.");
        } catch (Exception ex) {
            // The original exception is kept as the inner exception, and the message gains the
            // stage and folder.
            throw new InvalidOperationException("While " + stage + " in this folder:\r\n" + directory + "\r\n\r\n" + ex.Message, ex);
        }
    }

    /// <summary>
    /// Creates the folder if needed, then writes one byte to a uniquely named temporary file and
    /// deletes it. Every failure, including lack of create rights, is rethrown as an
    /// InvalidOperationException carrying the folder and the underlying message.
    /// </summary>
    private static void EnsureInstallDirectoryWritable(string installDirectory) {
        string probePath = null;
        try {
            Directory.CreateDirectory(installDirectory);
            // A GUID in "N" format (32 hex digits, no hyphens) makes collision with an existing
            // file practically impossible, and CreateNew refuses to overwrite one anyway.
            probePath = Path.Combine(installDirectory, ".float-write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream stream = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.WriteByte(0);
            }
            File.Delete(probePath);
        } catch (Exception ex) {
            if (!string.IsNullOrEmpty(probePath)) {
                // Cleanup errors are ignored so the original failure is the one reported.
                try {
                    if (File.Exists(probePath)) File.Delete(probePath);
                } catch {
                }
            }
            throw new InvalidOperationException("Windows won't let this account write to the selected folder:\r\n" + installDirectory + "\r\n\r\nChoose a folder inside your Windows user account, or choose another folder with write permission.\r\n\r\nDetails: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// The resource name must match the manifest name exactly (for example "Float.exe"); a null
    /// stream means nothing is embedded under that name. FileMode.Create truncates an existing file
    /// at the destination.
    /// </summary>
    private void CopyResource(string resourceName, string destination) {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
            if (source == null) throw new InvalidOperationException("The setup package is missing " + resourceName + ".");
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) {
                source.CopyTo(output);
            }
        }
    }

    /// <summary>
    /// Creates a shell-link COM object, sets its target, working folder, description and icon, and
    /// saves it through IPersistFile. It then loads the saved file into a second object and checks
    /// the stored target case-insensitively against the requested one. Both COM objects are
    /// released in finally blocks on every path.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string target, string description, string icon) {
        string fullTarget = Path.GetFullPath(target);
        string fullShortcutPath = Path.GetFullPath(shortcutPath);
        object shell = null;
        try {
            Type shellType = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"));
            // The null check turns an unavailable COM type into a readable error instead of a
            // failure inside Activator.
            if (shellType == null) throw new InvalidOperationException("Windows could not create a Floater Typist shortcut.");
            shell = Activator.CreateInstance(shellType);
            IShellLinkW link = (IShellLinkW)shell;
            link.SetPath(fullTarget);
            // The shortcut starts the app in the folder that holds the target.
            link.SetWorkingDirectory(Path.GetDirectoryName(fullTarget));
            link.SetDescription(description);
            link.SetIconLocation(Path.GetFullPath(icon), 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(fullShortcutPath, true);

            // Read the saved shortcut back to verify its target.
            object readback = Activator.CreateInstance(shellType);
            try {
                System.Runtime.InteropServices.ComTypes.IPersistFile persist = (System.Runtime.InteropServices.ComTypes.IPersistFile)readback;
                persist.Load(fullShortcutPath, 0);
                // A 32768-character buffer leaves room for long paths, and its capacity is passed
                // as the maximum length.
                StringBuilder pathBuffer = new StringBuilder(32768);
                ((IShellLinkW)readback).GetPath(pathBuffer, pathBuffer.Capacity, IntPtr.Zero, 0);
                // Both sides go through GetFullPath, so only real differences in the target fail
                // the check.
                if (!string.Equals(Path.GetFullPath(pathBuffer.ToString()), fullTarget, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("Windows did not save the Floater Typist shortcut target correctly.");
                }
            } finally {
                // The COM object is released at once rather than waiting for garbage collection to
                // drop it.
                if (readback != null && System.Runtime.InteropServices.Marshal.IsComObject(readback)) {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(readback);
                }
            }
        } finally {
            if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Runs on the UI thread. The value is clamped to the bar's range, so 150 shows as 100 and -5
    /// as 0. A report without a string state shows a default message.
    /// </summary>
    private void ProgressChanged(object sender, ProgressChangedEventArgs e) {
        progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, e.ProgressPercentage));
        status.Text = (e.UserState as string) ?? "Installing Floater Typist…";
    }

    private void InstallCompleted(object sender, RunWorkerCompletedEventArgs e) {
        // On failure the message includes the stage text from InstallWorker, and every input
        // disabled in InstallClicked is re-enabled so the user can retry.
        if (e.Error != null) {
            progress.Visible = false;
            status.Text = "Setup could not finish. Review the folder and error details, then try again.";
            MessageBox.Show(this, "Floater Typist could not be installed.\r\n\r\n" + e.Error.Message, "Floater Typist Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            installButton.Enabled = true;
            closeButton.Enabled = true;
            browseButton.Enabled = true;
            locationInput.Enabled = true;
            desktopShortcut.Enabled = true;
            return;
        }

        installed = true;
        artwork.ShowSuccess = true;
        heading.Text = "Floater Typist is ready when you are.";
        description.Text = "Your sailboat is in the Start menu. Floater Typist keeps its session history on this PC.";
        locationLabel.Text = "Installed in";
        // Read-only rather than disabled so the path stays readable; LaunchFloat builds the app
        // path from this text.
        locationInput.ReadOnly = true;
        desktopShortcut.Visible = false;
        launchAfterInstall.Visible = true;
        browseButton.Visible = false;
        // The bar stays visible and full on the finished screen.
        progress.Value = 100;
        status.Text = "Installation complete. Choose Finish to close setup.";
        installButton.Text = "Finish";
        installButton.Enabled = true;
        closeButton.Text = "Close";
        closeButton.Enabled = true;
    }

    /// <summary>
    /// The text box holds the normalized install folder, set in InstallClicked. A launch failure is
    /// reported, and InstallClicked still closes the form afterwards.
    /// </summary>
    private void LaunchFloat() {
        try {
            Process.Start(Path.Combine(locationInput.Text, "Float.exe"));
        } catch (Exception ex) {
            MessageBox.Show(this, "Floater Typist was installed, but could not be launched.\r\n\r\n" + ex.Message, "Floater Typist", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string GetSuggestedInstallDirectory() {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            // A missing key, a non-string value or a blank value all fall through to the default.
            string existing = key == null ? null : key.GetValue("InstallLocation") as string;
            if (!string.IsNullOrWhiteSpace(existing)) return existing;
        }
        // The default is a "Programs\Floater Typist" folder under the user's local application
        // data.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Floater Typist");
    }

    /// <summary>
    /// Both paths are made absolute and trailing separators are trimmed before an ordinal
    /// case-insensitive compare, so "C:\Apps\Float\" and "c:\apps\float" are equal. GetFullPath
    /// exceptions propagate to the caller.
    /// </summary>
    private static bool PathsEqual(string first, string second) {
        string f = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string s = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(f, s, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs without the form. It checks the registered location, asks for confirmation and refuses
    /// while the installed app is running. It then deletes shortcuts, starts the file-removal
    /// helper and removes the uninstall key, and each outcome is reported in a message box.
    /// </summary>
    public static void Uninstall() {
        string selfPath = Path.GetFullPath(Application.ExecutablePath);
        string selfDirectory = Path.GetDirectoryName(selfPath);
        string installedDirectory = null;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            // A non-string InstallLocation value reads as null and stops the uninstall at the next
            // check.
            installedDirectory = key == null ? null : key.GetValue("InstallLocation") as string;
        }

        // Uninstall only proceeds when this executable runs from the registered install folder,
        // because the files setup put in selfDirectory are deleted below; running a copy from
        // anywhere else must never delete that other folder's files.
        if (string.IsNullOrWhiteSpace(installedDirectory) || !PathsEqual(selfDirectory, installedDirectory)) {
            MessageBox.Show("To uninstall Floater Typist, open Windows Settings > Apps, or run Float-Setup.exe from the installed folder.", "Floater Typist Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult confirmed = MessageBox.Show("Remove Floater Typist and its shortcuts for this Windows account?", "Uninstall Floater Typist", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirmed != DialogResult.Yes) return;

        // A running Float.exe would hold its file open and make the delete fail after
        // the registry entry is already gone.
        if (IsInstalledFloatRunning(Path.Combine(selfDirectory, "Float.exe"))) {
            MessageBox.Show("Close Floater Typist before uninstalling, then try again.", "Uninstall Floater Typist", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try {
            // Current and older shortcut names are both removed; each Start menu folder is deleted
            // only once it is empty.
            string startDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Floater Typist");
            DeleteIfExists(Path.Combine(startDirectory, "Floater Typist.lnk"));
            if (Directory.Exists(startDirectory) && Directory.GetFileSystemEntries(startDirectory).Length == 0) Directory.Delete(startDirectory);
            DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Floater Typist.lnk"));
            string legacyStartDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Float");
            DeleteIfExists(Path.Combine(legacyStartDirectory, "Float.lnk"));
            if (Directory.Exists(legacyStartDirectory) && Directory.GetFileSystemEntries(legacyStartDirectory).Length == 0) Directory.Delete(legacyStartDirectory);
            DeleteIfExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Float.lnk"));

            // Each straight or typographic single quote is replaced by two of itself ($0$0), so a
            // folder named Team's Apps becomes Team''s Apps.
            string quoted = Regex.Replace(selfDirectory, "['\u2018\u2019\u201A\u201B]", "$0$0");
            // The folder path is embedded in a single-quoted PowerShell literal, where PowerShell
            // takes typographic single quotes as quotes too and the only escape is doubling one, so
            // a folder name containing an apostrophe still yields a valid command. The helper waits
            // for this process to exit, however long its last message stays open, because the
            // running setup copy is locked until then. It deletes only the files setup installed,
            // and the folder only once nothing else is left in it, so the user's own files stay.
            string command = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; $p = '" + quoted + "'; foreach ($n in 'Float.exe', 'Float-logo.svg', 'README.txt', 'Float-Setup.exe') { $f = Join-Path $p $n; if (Test-Path -LiteralPath $f) { Remove-Item -LiteralPath $f -Force -ErrorAction Stop } }; if ((Test-Path -LiteralPath $p) -and -not (Get-ChildItem -LiteralPath $p -Force)) { Remove-Item -LiteralPath $p -Force -ErrorAction Stop }";
            // PowerShell expects -EncodedCommand as Base64 of UTF-16LE text, which is what
            // Encoding.Unicode produces; this keeps the script out of command-line quoting.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            // PowerShell is started by its full path under the System folder rather than found
            // through PATH.
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = powershell;
            start.Arguments = "-NoLogo -NoProfile -WindowStyle Hidden -EncodedCommand " + encoded;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            // Disposing the Process object only releases this side's handle; the helper keeps
            // running and waiting for this process.
            using (Process helper = Process.Start(start)) {
                if (helper == null) throw new InvalidOperationException("Windows could not finish removing Floater Typist.");
            }
            // The uninstall entry is deleted only after the helper has started; passing false
            // makes a missing subkey a no-op rather than an error.
            using (RegistryKey uninstallKeys = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                if (uninstallKeys != null) uninstallKeys.DeleteSubKeyTree("Float", false);
            }
            // This process, and so the setup file it runs from, stays alive until the message is
            // dismissed; the helper's Wait-Process covers that.
            MessageBox.Show("Floater Typist is being removed from this account.", "Floater Typist Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) {
            MessageBox.Show("Floater Typist could not be fully uninstalled.\r\n\r\n" + ex.Message, "Floater Typist Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Looks at every process named Float and compares its main module path with the expected
    /// executable. Processes whose module cannot be read, because they exited or access is denied,
    /// are skipped and count as not matching. Each Process object is disposed.
    /// </summary>
    private static bool IsInstalledFloatRunning(string installedExecutable) {
        foreach (Process process in Process.GetProcessesByName("Float")) {
            using (process) {
                try {
                    if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(installedExecutable), StringComparison.OrdinalIgnoreCase)) return true;
                } catch (InvalidOperationException) {
                } catch (Win32Exception) {
                }
            }
        }
        return false;
    }

    private static void DeleteIfExists(string path) {
        // A missing file is not an error; other delete failures propagate to the caller.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Carries the folder and shortcut choice from the UI thread into InstallWorker through
    /// RunWorkerAsync.
    /// </summary>
    private sealed class InstallJob {
        public string InstallDirectory;
        public bool AddDesktopShortcut;
    }
}
