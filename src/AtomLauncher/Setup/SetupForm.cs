/*
 * Shows the interactive installer window and runs Program.RunInstall on a BackgroundWorker so the
 * window stays responsive. Clicking install disables both buttons and animates the progress bar.
 * Status strings from RunInstall arrive through WorkerProgress and are shown in the status label
 * on the UI thread. On completion the form either shows the error and allows a retry, or sets
 * ExitCode to 0, starts the launcher and closes.
 */
using System.ComponentModel;

namespace AtomLauncher.Setup;

internal sealed class SetupForm : Form
{
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly CheckBox _desktop;
    private readonly Button _install;
    private readonly Button _cancel;
    private readonly BackgroundWorker _worker = new();
    /// <summary>
    /// Main reads this after Application.Run returns. It stays 1 on cancel or failure and becomes 0
    /// only after a successful install.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    public SetupForm()
    {
        Text = "Установка Atomia Launcher";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(460, 240);
        BackColor = Color.FromArgb(20, 23, 26);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9f);

        var title = new Label
        {
            Text = "Atomia Launcher",
            Font = new Font("Segoe UI Semibold", 16f),
            ForeColor = Color.FromArgb(45, 212, 191),
            AutoSize = true,
            Location = new Point(28, 24)
        };
        var subtitle = new Label
        {
            Text = "Магазин и библиотека игр на вашем ПК.\n" +
                   "Установка выполняется только для текущего пользователя.",
            ForeColor = Color.FromArgb(160, 166, 172),
            AutoSize = true,
            Location = new Point(30, 66)
        };

        _desktop = new CheckBox
        {
            Text = "Создать ярлык на рабочем столе",
            Checked = true,
            AutoSize = true,
            Location = new Point(30, 118),
            ForeColor = Color.White
        };

        _bar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 0,
            Location = new Point(30, 150),
            Size = new Size(400, 8)
        };
        _status = new Label
        {
            Text = "Готов к установке",
            AutoSize = true,
            Location = new Point(30, 164),
            ForeColor = Color.FromArgb(138, 144, 152)
        };

        _install = new Button
        {
            Text = "Установить",
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 212, 191),
            ForeColor = Color.FromArgb(5, 33, 28),
            Size = new Size(140, 34),
            Location = new Point(180, 192)
        };
        _install.FlatAppearance.BorderSize = 0;
        _install.Click += OnInstall;

        _cancel = new Button
        {
            Text = "Отмена",
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(36, 40, 45),
            ForeColor = Color.White,
            Size = new Size(100, 34),
            Location = new Point(330, 192)
        };
        _cancel.FlatAppearance.BorderColor = Color.FromArgb(60, 64, 70);
        // Cancelling before any install leaves ExitCode at 1.
        _cancel.Click += (_, _) => Close();
        // The close box stays live while the install runs, so closing is refused until the worker completes.
        FormClosing += (_, e) => { if (_worker.IsBusy) e.Cancel = true; };

        Controls.AddRange(new Control[] { title, subtitle, _desktop, _bar, _status, _install, _cancel });

        _worker.WorkerReportsProgress = true;
        // DoWork runs on a thread-pool thread and reads the checkbox there. Any exception from
        // RunInstall is captured by the worker and arrives as e.Error in the completed handler.
        _worker.DoWork += (_, _) =>
        {
            Program.RunInstall(
                new WorkerProgress(_worker),
                _desktop.Checked,
                noLaunch: true);
        };
        // ProgressChanged is raised on the UI thread, so the label is set directly; only string
        // states are shown.
        _worker.ProgressChanged += (_, e) =>
        {
            if (e.UserState is string s) _status.Text = s;
        };
        _worker.RunWorkerCompleted += (_, e) =>
        {
            // Switching to Continuous at value 0 stops the marquee animation in both outcomes.
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = 0;
            if (e.Error != null)
            {
                _status.Text = $"Ошибка: {e.Error.Message}";
                // Both buttons come back so the user can retry the whole install or close, with
                // the cancel button relabelled as close.
                _install.Enabled = true;
                _cancel.Enabled = true;
                _cancel.Text = "Закрыть";
            }
            else
            {
                _status.Text = "Установлено. Запускаем лаунчер…";
                // ExitCode is set before Close so Main returns 0. The IsBusy guard does not block
                // this Close, because the worker is no longer busy when its completed event is
                // raised.
                ExitCode = 0;
                var exe = Path.Combine(Program.InstallPath, "AtomLauncher.exe");
                // A failed launch is ignored because the install itself has already succeeded.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true }); } catch { }
                Close();
            }
        };
    }

    private void OnInstall(object? sender, EventArgs e)
    {
        // The buttons are disabled before RunWorkerAsync, which throws when the worker is already
        // busy, so a second click cannot start it twice.
        _install.Enabled = false;
        _cancel.Enabled = false;
        _bar.MarqueeAnimationSpeed = 30;
        _bar.Style = ProgressBarStyle.Marquee;
        _status.Text = "Установка…";
        _worker.RunWorkerAsync();
    }

    // Reports on the worker itself, so each one is raised in order before the worker completes.
    private sealed class WorkerProgress(BackgroundWorker worker) : IProgress<string>
    {
        /// <summary>
        /// The percentage is always 0; the form's handler reads only the string in UserState.
        /// </summary>
        public void Report(string value) => worker.ReportProgress(0, value);
    }
}
