using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the stand-in Windows folder and the desktop, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives setup as a user does, through its own controls and message boxes. The README's test
/// command runs them under Mono from the stand-in Windows folder, with HOME at a fresh folder.
/// </summary>
public sealed class FloatSetupFormTests : IDisposable {
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Float";
    // The stand-in Windows folder that the build makes, where Mono puts the Start-menu folder.
    private static readonly string Windows = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(FloatSetupFormTests).Assembly.Location), "../../../../out/windows"));
    private static readonly string StartDirectory = Path.Combine(Windows, "Floater Typist");
    private static readonly string LegacyStartDirectory = Path.Combine(Windows, "Float");
    private static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private static readonly string Suggested = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Floater Typist");

    // Under the home folder, since Mono's folder dialog opens only on folders below it.
    private readonly string temp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "test-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> messages = new List<string>();

    public FloatSetupFormTests() {
        // BackgroundWorker hands its completion to the thread's context, which must be the form's.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The runner works in the tests' folder; setup, as the README starts it, in the Windows one.
        Environment.CurrentDirectory = Windows;
        Directory.CreateDirectory(temp);
        Directory.CreateDirectory(Desktop);
    }

    public void Dispose() {
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        foreach (string folder in new[] { temp, Suggested, StartDirectory, LegacyStartDirectory, Desktop }) {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OpenSuggestsLocalProgramsFolderOrEarlierInstall() {
        using (FloatSetupForm form = OpenSetup()) {
            Assert.Equal(Suggested, Find<TextBox>(form, null).Text);
            Assert.NotNull(Find<Label>(form, "Choose where Floater Typist should live."));
        }
        Register(temp);
        using (FloatSetupForm form = OpenSetup()) {
            Assert.Equal(temp, Find<TextBox>(form, null).Text);
        }
    }

    [Fact]
    public void BrowseOpensOnCurrentFolderAndOkPutsChosenFolderInBox() {
        string current = Path.Combine(temp, "current");
        Directory.CreateDirectory(current);
        using (FloatSetupForm form = OpenSetup()) {
            Find<TextBox>(form, null).Text = current;
            string opened = null;
            Answering(delegate(Form dialog) {
                // The dialog fills its folder tree after it opens; Mono's nodes keep their folder's path.
                TreeView folders = Find<TreeView>(dialog, null);
                if (folders.SelectedNode == null) return null;
                opened = (string)folders.SelectedNode.GetType().GetProperty("RealPath").GetValue(folders.SelectedNode, null);
                folders.SelectedNode = folders.SelectedNode.Parent;
                return Find<Button>(dialog, "OK");
            }, delegate { Find<Button>(form, "Browse…").PerformClick(); });
            Assert.Equal(current, opened);
            Assert.Equal(temp, Find<TextBox>(form, null).Text);
        }
    }

    [Fact]
    public void InstallCopiesPayloadMakesShortcutsRegistersAndFinishes() {
        string folder = Path.Combine(temp, "Floater Typist");
        Directory.CreateDirectory(LegacyStartDirectory);
        File.WriteAllText(Path.Combine(LegacyStartDirectory, "Float.lnk"), "");
        File.WriteAllText(Path.Combine(Desktop, "Float.lnk"), "");
        Environment.SetEnvironmentVariable("FLOAT_TEST_FOLDER", temp);
        using (FloatSetupForm form = OpenSetup()) {
            // A pasted folder keeps its quotes and names a variable; setup cleans up both.
            Find<TextBox>(form, null).Text = " \"%FLOAT_TEST_FOLDER%/Floater Typist\" ";
            Install(form);
            Assert.Equal(folder, Find<TextBox>(form, null).Text);
            Assert.NotNull(Find<Label>(form, "Floater Typist is ready when you are."));
            Assert.NotNull(Find<Button>(form, "Finish"));
        }
        foreach (string file in new[] { "Float.exe", "Float-logo.svg", "README.txt", "Float-Setup.exe" }) {
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        }
        Assert.True(File.Exists(Path.Combine(StartDirectory, "Floater Typist.lnk")));
        Assert.True(File.Exists(Path.Combine(Desktop, "Floater Typist.lnk")));
        Assert.False(Directory.Exists(LegacyStartDirectory));
        Assert.False(File.Exists(Path.Combine(Desktop, "Float.lnk")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            Assert.Equal(folder, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(folder, "Float-Setup.exe") + "\" /uninstall", key.GetValue("UninstallString"));
            Assert.Equal("1.0.1", key.GetValue("DisplayVersion"));
        }
    }

    [Fact]
    public void InstallRejectsEmptyBoxFileAndRefusedFoldersAsUserChooses() {
        string file = Path.Combine(temp, "file.txt");
        File.WriteAllText(file, "");
        string refused = Path.Combine(file, "Floater Typist");
        using (FloatSetupForm form = OpenSetup()) {
            TextBox box = Find<TextBox>(form, null);
            Button install = Find<Button>(form, "Install Floater Typist");
            box.Text = " ";
            Answering("OK", install.PerformClick);
            box.Text = file;
            Answering("OK", install.PerformClick);
            Assert.Equal(new[] { "Choose an installation folder first.", "The chosen location is a file. Choose a folder instead." }, messages);

            // A folder the account can't write to: No goes back, Yes installs in the suggested one.
            box.Text = refused;
            Answering("No", install.PerformClick);
            Assert.Equal(refused, box.Text);
            Assert.True(install.Enabled);
            Answering("Yes", delegate { Install(form); });
            Assert.Equal(Suggested, box.Text);
            Assert.True(File.Exists(Path.Combine(Suggested, "Float.exe")));
        }

        // Where the suggested folder is refused too, setup says so and offers nothing.
        Register(refused);
        messages.Clear();
        using (FloatSetupForm form = OpenSetup()) {
            Button install = Find<Button>(form, "Install Floater Typist");
            Answering("Yes", install.PerformClick);
            Find<TextBox>(form, null).Text = Path.Combine(file, "Other");
            Answering("Yes", install.PerformClick);
            Assert.Equal(3, messages.Count);
            Assert.StartsWith("Windows won't let this account install to:\r\n" + refused + "\r\n\r\nChoose another folder", messages[0]);
            Assert.StartsWith("Windows also denied access to the suggested folder:\r\n" + refused, messages[2]);
            Assert.True(install.Enabled);
        }
    }

    [Fact]
    public void FailingInstallStepNamesStepAndUnlocksForm() {
        Directory.Delete(Desktop, true);
        using (FloatSetupForm form = OpenSetup()) {
            Find<TextBox>(form, null).Text = temp;
            Answering("OK", delegate { Install(form); });
            Assert.StartsWith("Floater Typist could not be installed.\r\n\r\nWhile creating the desktop shortcut in this folder:\r\n" + temp, Assert.Single(messages));
            Assert.True(Find<Button>(form, "Install Floater Typist").Enabled);
            Assert.True(Find<TextBox>(form, null).Enabled);
        }
    }

    [Fact]
    public void FinishLaunchesInstalledAppOnlyWhenTicked() {
        string installed = Path.Combine(Suggested, "Float.exe");
        foreach (bool launch in new[] { false, true }) {
            FloatSetupForm form = OpenSetup();
            Find<CheckBox>(form, "Create a desktop shortcut").Checked = false;
            Install(form);
            Assert.False(File.Exists(Path.Combine(Desktop, "Floater Typist.lnk")));
            Find<CheckBox>(form, "Launch Floater Typist when I finish").Checked = launch;
            Find<Button>(form, "Finish").PerformClick();
            Assert.True(form.IsDisposed);
            int[] running = WaitFor(() => RunningProcesses(installed), ids => ids.Length > 0, launch ? 20 : 2);
            Assert.Equal(launch, running.Length > 0);
            foreach (int id in running) Process.GetProcessById(id).Kill();
        }
    }

    [Fact]
    public void CloseIsRefusedWhileInstallingAndCancelCloses() {
        using (FloatSetupForm form = OpenSetup()) {
            Find<TextBox>(form, null).Text = temp;
            Find<Button>(form, "Install Floater Typist").PerformClick();
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.NotNull(Find<Label>(form, "Please wait while Floater Typist finishes installing…"));
            WaitFor(() => Find<Button>(form, "Finish"), finish => finish != null, 30);
            form.Close();
            Assert.True(form.IsDisposed);
        }
        FloatSetupForm cancelled = OpenSetup();
        Find<Button>(cancelled, "Cancel").PerformClick();
        Assert.True(cancelled.IsDisposed);
    }

    [Fact]
    public void UninstallFromElsewhereOnlyExplains() {
        Register(temp);
        Answering("OK", FloatSetupForm.Uninstall);
        Assert.StartsWith("To uninstall Floater Typist, open Windows Settings > Apps", Assert.Single(messages));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            Assert.Equal(temp, key.GetValue("InstallLocation"));
        }
        Assert.True(Directory.Exists(temp));
    }

    [Fact]
    public void UninstallFromInstalledFolderRemovesShortcutsEntryAndFolder() {
        using (Process uninstall = InstallAndStartUninstall()) {
            AnswerWithReturn(uninstall, "Uninstall Floater Typist|Floater Typist Setup", () => uninstall.HasExited);
        }
        Assert.False(File.Exists(Path.Combine(StartDirectory, "Floater Typist.lnk")));
        Assert.False(File.Exists(Path.Combine(Desktop, "Floater Typist.lnk")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            Assert.Null(key);
        }
        Assert.False(WaitFor(() => Directory.Exists(Suggested), exists => !exists, 20));
    }

    [Fact]
    public void UninstallKeepsUserFilesAndWaitsForSetupToExit() {
        string own = Path.Combine(Suggested, "notes.txt");
        Directory.CreateDirectory(Suggested);
        File.WriteAllText(own, "mine");
        string setup = Path.Combine(Suggested, "Float-Setup.exe");
        using (Process uninstall = InstallAndStartUninstall()) {
            AnswerWithReturn(uninstall, "Uninstall Floater Typist", () => Showing("Floater Typist Setup"));
            // The user leaves the last box open; the running copy of setup must not be deleted yet.
            Thread.Sleep(3000);
            Assert.True(File.Exists(setup));
            AnswerWithReturn(uninstall, "Floater Typist Setup", () => uninstall.HasExited);
        }
        Assert.False(WaitFor(() => File.Exists(setup), exists => !exists, 20));
        Assert.Equal(new[] { own }, Directory.GetFileSystemEntries(Suggested));
    }

    /// <summary>Installs to the suggested folder and starts setup from there with /uninstall.</summary>
    private static Process InstallAndStartUninstall() {
        FloatSetupForm form = OpenSetup();
        Install(form);
        Assert.NotNull(Find<Button>(form, "Finish"));
        // Closed and its window gone, so that the boxes of the uninstall are the only ones of setup
        // on screen.
        form.Close();
        Application.DoEvents();
        // In-process the running program is the test runner, so the installed copy of setup is
        // replaced by the real one before it is started the way the uninstall entry starts it.
        string setup = Path.Combine(Suggested, "Float-Setup.exe");
        File.Copy(Path.Combine(Path.GetDirectoryName(typeof(FloatSetupForm).Assembly.Location), "Float-Setup.exe"), setup, true);
        return Process.Start(new ProcessStartInfo(Path.GetFullPath("../../stubs/run"), "\"" + setup + "\" /uninstall") { UseShellExecute = false });
    }

    private static FloatSetupForm OpenSetup() {
        FloatSetupForm form = new FloatSetupForm();
        form.Show();
        return form;
    }

    private static void Register(string installLocation) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("InstallLocation", installLocation);
        }
    }

    /// <summary>Clicks Install and waits, pumping messages, until the worker has finished.</summary>
    private static void Install(FloatSetupForm form) {
        Button install = Find<Button>(form, "Install Floater Typist");
        install.PerformClick();
        WaitFor(() => install.Enabled, enabled => enabled, 30);
    }

    private static T WaitFor<T>(Func<T> read, Predicate<T> done, int seconds) {
        Stopwatch clock = Stopwatch.StartNew();
        T value = read();
        while (!done(value) && clock.Elapsed.TotalSeconds < seconds) {
            Application.DoEvents();
            Thread.Sleep(20);
            value = read();
        }
        return value;
    }

    private static T Find<T>(Control parent, string text) where T : Control {
        foreach (Control child in parent.Controls) {
            T match = child as T;
            if (match != null && (text == null || match.Text == text)) return match;
            match = Find<T>(child, text);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Runs the action while a timer answers each message box it opens with the button named (or
    /// OK, where the box has no such button), keeping the box's text.
    /// </summary>
    private void Answering(string button, Action action) {
        Answering(delegate(Form box) {
            // Mono draws the message box's text itself and keeps it in this field.
            messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            return Find<Button>(box, button) ?? Find<Button>(box, "OK");
        }, action);
    }

    /// <summary>
    /// Runs the action while a timer answers each dialog it opens by the button chosen, once there
    /// is one; a dialog left unanswered is closed after a while, so that the test fails, not hangs.
    /// </summary>
    private static void Answering(Func<Form, Button> answer, Action action) {
        Stopwatch clock = Stopwatch.StartNew();
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer()) {
            timer.Interval = 100;
            timer.Tick += delegate {
                foreach (Form open in new ArrayList(Application.OpenForms)) {
                    if (!open.Modal || !open.Visible || open is FloatSetupForm) continue;
                    Button choice = answer(open);
                    if (choice != null) choice.PerformClick();
                    else if (clock.Elapsed.TotalSeconds > 20) open.Close();
                }
            };
            timer.Start();
            action();
        }
    }

    private static int[] RunningProcesses(string executable) {
        List<int> ids = new List<int>();
        foreach (Process process in Process.GetProcesses()) {
            try {
                if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(executable)) ids.Add(process.Id);
            } catch (IOException) {
            }
        }
        return ids.ToArray();
    }

    /// <summary>
    /// Answers the message boxes with these titles of setup started as another process, under the
    /// same display, with Return, as a user at the keyboard would, until done. The key goes to the
    /// box's window, and again each second, as a key sent before a box is ready is lost.
    /// </summary>
    private static void AnswerWithReturn(Process setup, string titles, Func<bool> done) {
        ProcessStartInfo answer = new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^(" + titles + ")$\" key --window %1 Return");
        // Giving the box the focus would take it from this process's own modal loops, so xdotool
        // warns that no window has it; that warning is not shown.
        answer.UseShellExecute = false;
        answer.RedirectStandardError = true;
        Stopwatch clock = Stopwatch.StartNew();
        while (!done() && !setup.HasExited && clock.Elapsed.TotalSeconds < 60) {
            using (Process xdotool = Process.Start(answer)) {
                xdotool.StandardError.ReadToEnd();
                xdotool.WaitForExit();
            }
            setup.WaitForExit(1000);
        }
        Assert.True(done());
    }

    private static bool Showing(string title) {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^" + title + "$\"") { UseShellExecute = false, RedirectStandardOutput = true })) {
            xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return xdotool.ExitCode == 0;
        }
    }
}
