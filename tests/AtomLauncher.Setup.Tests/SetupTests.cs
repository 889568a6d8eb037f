/*
 * Runs the built setup as a child process with HOME and TMPDIR set to a fresh temporary folder,
 * then inspects the installed files and the registry values Mono stores as XML under that HOME.
 * The silent tests cover a plain install, an install that starts the launcher, failure on a
 * blocked folder and a reinstall. The dialog tests drive SetupForm in this process and record each
 * status text. xUnit creates one instance per test, so each test gets its own folder, and Dispose
 * deletes it.
 */
using System.Xml.Linq;
using Xunit;

namespace AtomLauncher.Setup.Tests;

// The silent jobs start the built setup with HOME at a folder of their own; the dialog runs in this
// process, whose HOME the test command points at a temporary folder.
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// A random folder name keeps each test's install files and registry apart from every other
    /// test's.
    /// </summary>
    private readonly string _home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    private string AppDir => Path.Combine(_home, ".local", "share", "AtomLauncher", "app");

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// The arguments are joined with spaces, so an argument containing a space would split in two.
    /// Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
    /// child; the tests search this output for the line the launcher stub prints.
    /// </summary>
    private (int ExitCode, string Output) RunSetup(params string[] args)
    {
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AtomLauncher.Setup.exe"), string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["HOME"] = _home;
        // Pointing TMPDIR at the same folder puts the setup's temporary files under _home, where
        // SilentInstall checks that payload.zip was removed.
        start.EnvironmentVariables["TMPDIR"] = _home;
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private Dictionary<string, XElement> Registry(string key)
    {
        // Mono writes one values.xml per key, with lowercased key names. A missing file means the
        // key was never written and yields an empty dictionary. ToDictionary would throw on a
        // duplicate value name.
        var file = Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key, "values.xml");
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!)
            : new Dictionary<string, XElement>();
    }

    [Fact]
    public void SilentInstall()
    {
        // The three silent tests use "/s", "--SILENT" and "/S", and this one adds an unknown
        // argument, so the setup is expected to accept any case or prefix and to ignore the
        // unknown argument.
        var (exitCode, output) = RunSetup("/s", "unknown", "/NOLAUNCH");

        Assert.Equal(0, exitCode);
        var exe = Path.Combine(AppDir, "AtomLauncher.exe");
        Assert.True(File.Exists(exe));
        var uninstallCmd = File.ReadAllBytes(Path.Combine(AppDir, "uninstall.cmd"));
        Assert.StartsWith("@echo off" + Environment.NewLine, System.Text.Encoding.ASCII.GetString(uninstallCmd));
        var uninstall = Registry(Path.Combine("uninstall", "atomialauncher"));
        Assert.Equal("Atomia Launcher", uninstall["DisplayName"].Value);
        Assert.Equal(AppDir, uninstall["InstallLocation"].Value);
        Assert.Equal($"\"{Path.Combine(AppDir, "uninstall.cmd")}\"", uninstall["UninstallString"].Value);
        foreach (var name in new[] { "NoModify", "NoRepair" })
            Assert.Equal(("int", "1"), ((string)uninstall[name].Attribute("type")!, uninstall[name].Value));
        Assert.Equal($"\"{exe}\" --minimized", Registry("run")["Atomia"].Value);
        Assert.False(File.Exists(Path.Combine(_home, "AtomLauncherSetup", "payload.zip")));
        // With /NOLAUNCH, the stub's "AtomLauncher started" line must not appear.
        Assert.DoesNotContain("AtomLauncher started", output);
    }

    [Fact]
    public void SilentInstallStartsLauncher()
    {
        var (exitCode, output) = RunSetup("/DESKTOP", "--SILENT");

        Assert.Equal(0, exitCode);
        Assert.Contains("AtomLauncher started", output);
    }

    [Fact]
    public void SilentInstallFailsOnBlockedFolder()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppDir)!);
        // A plain file at the app folder path makes the install fail; the setup must then exit
        // with 1 and leave both registry keys unwritten.
        File.WriteAllText(AppDir, "");

        Assert.Equal(1, RunSetup("/S", "/NOLAUNCH").ExitCode);
        Assert.Empty(Registry(Path.Combine("uninstall", "atomialauncher")));
        Assert.Empty(Registry("run"));
    }

    [Fact]
    public void ReinstallReplacesArchiveFilesAndKeepsOthers()
    {
        RunSetup("/S", "/NOLAUNCH");
        var config = Path.Combine(AppDir, "AtomLauncher.exe.config");
        var original = File.ReadAllText(config);
        File.WriteAllText(config, "changed");
        File.WriteAllText(Path.Combine(AppDir, "settings.json"), "{}");

        // The second install must overwrite the config taken from the archive but keep
        // settings.json, which the archive does not contain.
        Assert.Equal(0, RunSetup("/S", "/NOLAUNCH").ExitCode);
        Assert.Equal(original, File.ReadAllText(config));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(AppDir, "settings.json")));
    }

    // Clicks "Установить" once the dialog is shown and runs it until it closes, or until the install
    // fails, when the buttons are read as the dialog shows them. Returns each text of the status line.
    private static (SetupForm Form, List<string> Statuses, Button[] Buttons) RunDialog()
    {
        // Program.InstallPath must lie under the temporary folder, so the dialog tests never touch
        // a real install.
        Assert.StartsWith(Path.GetTempPath(), Program.InstallPath);
        var form = new SetupForm();
        var buttons = form.Controls.OfType<Button>().ToArray();
        var status = form.Controls.OfType<Label>().Single(l => l.Text == "Готов к установке");
        var statuses = new List<string>();
        var shown = Array.Empty<Button>();
        status.TextChanged += (_, _) =>
        {
            statuses.Add(status.Text);
            if (status.Text.StartsWith("Ошибка:"))
                form.BeginInvoke(() => { shown = buttons.Where(b => b.Enabled).ToArray(); form.Close(); });
        };
        // Clicking from Shown starts the install only once the message loop is running.
        form.Shown += (_, _) => buttons.Single(b => b.Text == "Установить").PerformClick();
        Application.Run(form);
        return (form, statuses, shown);
    }

    [Fact]
    public void DialogInstall()
    {
        if (File.Exists(Program.InstallPath)) File.Delete(Program.InstallPath);

        var (form, statuses, _) = RunDialog();

        Assert.Equal(0, form.ExitCode);
        Assert.True(File.Exists(Path.Combine(Program.InstallPath, "AtomLauncher.exe")));
        Assert.Equal(new[] { "Установка…", "Распаковка файлов…", "Создание ярлыков…", "Регистрация…", "Готово", "Установлено. Запускаем лаунчер…" }, statuses);
    }

    [Fact]
    public void DialogShowsFailureAndEnablesButtons()
    {
        if (Directory.Exists(Program.InstallPath)) Directory.Delete(Program.InstallPath, true);
        Directory.CreateDirectory(Path.GetDirectoryName(Program.InstallPath)!);
        // A file at the install path forces the error, and it is deleted after the run so later
        // tests start clear.
        File.WriteAllText(Program.InstallPath, "");

        var (form, statuses, buttons) = RunDialog();
        File.Delete(Program.InstallPath);

        Assert.Equal(new[] { "Установка…", "Распаковка файлов…" }, statuses.Take(2));
        Assert.StartsWith("Ошибка:", statuses.Last());
        // After a failure, only Установить and Закрыть are enabled, listed in control order.
        Assert.Equal(new[] { "Установить", "Закрыть" }, buttons.Select(b => b.Text));
        Assert.Equal(1, form.ExitCode);
    }
}
