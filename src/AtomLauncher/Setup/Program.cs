/*
 * Installs the launcher for the current user from a zip embedded in this assembly. Install runs
 * either silently from command-line switches or through SetupForm, which calls RunInstall on a
 * background thread. RunInstall copies the resource to a temp file and unpacks it into the
 * per-user install folder. It then adds Start menu and optional desktop shortcuts, writes an
 * uninstall entry with a batch uninstaller, and registers the launcher to start at login.
 * Exceptions from extraction reach Main and become exit code 1, while shortcut and registry
 * failures are swallowed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace AtomLauncher.Setup;

internal static class Program
{
    /// <summary>
    /// Names both the Start menu subfolder and the Run value; the uninstall script uses the same
    /// name literally, so the two must stay in step.
    /// </summary>
    private const string AppName = "Atomia";
    private const string ExeName = "AtomLauncher.exe";
    /// <summary>
    /// A per-user folder under LocalApplicationData; the uninstall script removes the same path
    /// through %LocalAppData%.
    /// </summary>
    private static readonly string InstallDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "AtomLauncher", "app");
    /// <summary>
    /// Opened under HKCU, so the entry is per-user; the uninstall script deletes this same key
    /// path.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AtomiaLauncher";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    [STAThread]
    static int Main(string[] args)
    {
        // Switches match whole arguments case-insensitively, and /S and --silent are equivalent.
        // /NOLAUNCH and /DESKTOP are only read on the silent path, because the form supplies its
        // own choices.
        var silent = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                                   a.Equals("--silent", StringComparison.OrdinalIgnoreCase));
        var noLaunch = args.Any(a => a.Equals("/NOLAUNCH", StringComparison.OrdinalIgnoreCase));
        var desktop = args.Any(a => a.Equals("/DESKTOP", StringComparison.OrdinalIgnoreCase));

        try
        {
            if (silent)
            {
                // Silent mode passes no progress sink, so every Report call in RunInstall is
                // skipped, and any exception falls to the catch without a dialog.
                RunInstall(null, desktop, noLaunch);
                return 0;
            }

            ApplicationConfiguration.Initialize();
            using var form = new SetupForm();
            Application.Run(form);
            // ExitCode stays 1 unless the worker finished without error, so closing the window
            // early also yields 1.
            return form.ExitCode;
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                MessageBox.Show(
                    $"Не удалось установить лаунчер:\n\n{ex.Message}",
                    "Atomia — установка",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            // Any failure returns 1 in both modes; only the interactive mode shows the message
            // first.
            return 1;
        }
    }

    public static void RunInstall(IProgress<string>? progress, bool desktopShortcut, bool noLaunch)
    {
        // The scratch folder is deleted and recreated on each run, so every install starts from an
        // empty folder.
        var temp = Path.Combine(Path.GetTempPath(), "AtomLauncherSetup");
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);
        var payload = Path.Combine(temp, "payload.zip");

        // The zip is written to disk first because ZipFile.ExtractToDirectory reads from a file
        // path.
        ExtractPayload(payload);

        progress?.Report("Распаковка файлов…");
        if (!Directory.Exists(InstallDir)) Directory.CreateDirectory(InstallDir);
        // overwriteFiles lets a reinstall replace files from an earlier install in place. Files
        // that are absent from the new zip are left where they are.
        ZipFile.ExtractToDirectory(payload, InstallDir, overwriteFiles: true);

        var exe = Path.Combine(InstallDir, ExeName);
        // This check runs before any shortcut or registry value is written, so a zip without the
        // executable fails the install before anything points at it.
        if (!File.Exists(exe)) throw new InvalidOperationException("В сборке не найден AtomLauncher.exe");

        progress?.Report("Создание ярлыков…");
        CreateShortcut(StartMenuPath(), exe);
        // The Start menu link is always attempted; the desktop link only when desktopShortcut is
        // true.
        CreateShortcut(DesktopPath(), exe, desktopShortcut);

        progress?.Report("Регистрация…");
        WriteUninstallInfo(exe);
        // Startup at login is switched on for every install.
        SetRunAtLogin(exe, true);

        // A failed delete is ignored, so it cannot fail an install that is already registered.
        try { File.Delete(payload); } catch { }
        progress?.Report("Готово");

        // SetupForm passes noLaunch as true and starts the executable itself once its worker
        // completes.
        if (!noLaunch)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    private static void ExtractPayload(string zipPath)
    {
        // The name must match the manifest name of the embedded zip. A missing resource throws,
        // which Main turns into exit code 1 or an error dialog.
        using var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("AtomLauncher.Setup.payload.zip")
                        ?? throw new InvalidOperationException("Встроенная полезная нагрузка не найдена");
        using var dst = File.Create(zipPath);
        src.CopyTo(dst);
    }

    public static string InstallPath => InstallDir;

    private static string StartMenuDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);

    private static string StartMenuPath() =>
        Path.Combine(StartMenuDir, "Atomia.lnk");

    private static string DesktopPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Atomia.lnk");

    /// <summary>
    /// With create set to false the call does nothing, which is how an unchecked desktop option is
    /// honoured. Any failure, including a missing ProgID, is swallowed, so shortcuts cannot stop
    /// the install.
    /// </summary>
    private static void CreateShortcut(string linkPath, string target, bool create = true)
    {
        if (!create) return;
        try
        {
            // The Start menu subfolder may not exist yet; CreateDirectory does nothing when it
            // already does.
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
            // WScript.Shell через COM — без зависимостей
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            // The ",0" suffix selects the first icon resource inside the executable.
            link.IconLocation = target + ",0";
            link.Description = "Atomia — магазин и библиотека игр";
            link.Save();
        }
        catch { }
    }

    /// <summary>
    /// Registers the install in the per-user installed-programs list. Any exception, including one
    /// from writing uninstall.cmd, is swallowed, so the install can finish with a partial or absent
    /// entry.
    /// </summary>
    private static void WriteUninstallInfo(string exe)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            if (key is null) return;
            key.SetValue("DisplayName", "Atomia Launcher");
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "Lumen Works");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", exe);
            // NoModify and NoRepair, written as DWORD 1, hide the Modify and Repair actions,
            // leaving only uninstall.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

            // деинсталляция cmd-стабом: дождаться выхода процесса → удалить ярлыки/ключи/файлы
            var uninstallCmd = Path.Combine(InstallDir, "uninstall.cmd");
            // The path is quoted because the user profile path may contain spaces.
            key.SetValue("UninstallString", $"\"{uninstallCmd}\"");
            WriteUninstaller(uninstallCmd, exe);
        }
        catch { }
    }

    /// <summary>
    /// The first run sets ATOMIA_UNINST, copies the script to %TEMP%, starts that copy in a new
    /// minimized cmd and exits. The child inherits the variable and jumps to :run. Running from the
    /// copy matters because a later step deletes the install folder, which holds the original
    /// script, and the copy finally deletes itself.
    /// </summary>
    private static void WriteUninstaller(string path, string exe)
    {
        var lines = new[]
        {
            "@echo off",
            "if defined ATOMIA_UNINST goto run",
            "set \"ATOMIA_UNINST=1\"",
            "copy /y \"%~f0\" \"%TEMP%\\atomia-uninstall.cmd\" >nul 2>nul",
            "start \"\" /min cmd /c \"%TEMP%\\atomia-uninstall.cmd\"",
            "exit /b",
            ":run",
            "timeout /t 2 /nobreak >nul",
            ":wait",
            "tasklist /fi \"imagename eq AtomLauncher.exe\" | find /i \"AtomLauncher.exe\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AtomiaLauncher\" /f >nul 2>nul",
            "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\" /v \"Atomia\" /f >nul 2>nul",
            "del \"%AppData%\\Microsoft\\Windows\\Start Menu\\Programs\\Atomia\\Atomia.lnk\" >nul 2>nul",
            "rd \"%AppData%\\Microsoft\\Windows\\Start Menu\\Programs\\Atomia\" >nul 2>nul",
            "del \"%USERPROFILE%\\Desktop\\Atomia.lnk\" >nul 2>nul",
            "rd /s /q \"%LocalAppData%\\AtomLauncher\\app\" >nul 2>nul",
            "del \"%~f0\"",
        };
        // ASCII writes no byte-order mark, so cmd reads @echo off as the first command; every line
        // here is plain ASCII.
        File.WriteAllLines(path, lines, System.Text.Encoding.ASCII);
    }

    /// <summary>
    /// When enabled, the Run value starts the executable with --minimized at each logon. When
    /// disabled, the value is removed and a missing value is not an error.
    /// </summary>
    private static void SetRunAtLogin(string exe, bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (key is null) return;
            if (enable) key.SetValue(AppName, $"\"{exe}\" --minimized");
            else key.DeleteValue(AppName, throwOnMissingValue: false);
        }
        catch { }
    }
}
