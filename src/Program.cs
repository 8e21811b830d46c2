using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        // The uninstall entry's UninstallString starts the installed copy with /uninstall.
        if (args.Length > 0 && args[0] == "/uninstall") {
            FloatSetupForm.Uninstall();
            return;
        }
        Application.Run(new FloatSetupForm());
    }
}
