/*
 * Runs a single-window Windows Forms installer. The user picks shortcut and launch options, and
 * StartInstall runs LocalSetupWorkflow on a background task. Progress reports and final results
 * are posted back to the UI thread, where ApplyProgress updates the labels and the bar. After a
 * successful install that needs no reboot, the form can start the installed client and wait for a
 * ready marker file or a main window, then close itself on a timer. The _isRunning flag, set and
 * cleared on the UI thread, decides whether Close cancels or closes and what the 140 ms activity
 * timer draws. Every step is appended to a per-session log file.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LocalSetup.Core;

#pragma warning disable CA1416

namespace LocalSetup;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Seeds the four check boxes, and supplies the data service URI, release channel, platform and
    /// unsigned-package flag passed to the workflow.
    /// </summary>
    private readonly SetupBootstrapOptions _options;
    private readonly Label _statusLabel = new();
    private readonly Label _taskLabel = new();
    private readonly Label _detailLabel = new();
    private readonly Label _activityLabel = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Button _installButton = new();
    private readonly Button _closeButton = new();
    private readonly Button _logButton = new();
    private readonly CheckBox _desktopShortcutCheckBox = new();
    private readonly CheckBox _startMenuCheckBox = new();
    private readonly CheckBox _startupCheckBox = new();
    private readonly CheckBox _launchAfterInstallCheckBox = new();
    /// <summary>
    /// Ticks every 140 ms from construction onward, driving the spinner, the idle pulse of the
    /// install button and the hidden log button.
    /// </summary>
    private readonly System.Windows.Forms.Timer _activityTimer = new();
    private readonly ToolTip _toolTip = new();
    private readonly string[] _activityFrames = ["|", "/", "-", "\\"];
    /// <summary>
    /// Fixed once per form instance, so every AppendLog call in this session writes to the same
    /// timestamped file.
    /// </summary>
    private readonly string _logFilePath = ResolveSetupLogFilePath();
    /// <summary>
    /// Gets a fresh GUID per instance, so a marker left by an earlier run cannot be mistaken for
    /// this launch being ready.
    /// </summary>
    private readonly string _launchReadyFilePath = ResolveLaunchReadyFilePath();
    private readonly Color _mutedColor = Color.FromArgb(86, 96, 103);
    private readonly Color _inkColor = Color.FromArgb(24, 35, 39);
    private readonly Color _accentColor = Color.FromArgb(0, 128, 128);
    private readonly Color _deepTealColor = Color.FromArgb(12, 58, 63);
    private readonly Color _goldColor = Color.FromArgb(216, 142, 0);
    private readonly Color _goldPulseColor = Color.FromArgb(236, 164, 30);
    private readonly Color _borderColor = Color.FromArgb(213, 222, 224);
    /// <summary>
    /// Exists only after a launch succeeded; it is replaced if scheduled again and cleared when it
    /// fires.
    /// </summary>
    private System.Windows.Forms.Timer? _autoCloseTimer;
    private int _activityIndex;
    private int _pulseIndex;
    /// <summary>
    /// True from StartInstall until the last handler posted by the install task runs; it is only
    /// read and written on the UI thread.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Mirrors the last progress report; while true, UpdateActivity rewrites the status label with
    /// the spinner frame.
    /// </summary>
    private bool _isIndeterminate;
    /// <summary>
    /// Created for each install; the same token is checked by the workflow and by the post-install
    /// launch wait.
    /// </summary>
    private CancellationTokenSource? _installCancellation;

    public SetupForm(SetupBootstrapOptions options)
    {
        _options = options;
        InitializeComponent();
    }

    /// <summary>
    /// Builds the whole layout in code. The log button stays hidden until Ctrl and Shift are held
    /// while the window is active, and the activity timer starts here, so the Install button pulses
    /// before any install begins.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "SybeDex Setup";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(800, 406);
        MinimumSize = new Size(800, 406);
        MaximizeBox = false;
        KeyPreview = true;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        BackColor = Color.FromArgb(245, 248, 249);
        Icon = TryLoadIcon();
        KeyDown += (_, _) => UpdateLogButtonVisibility();
        KeyUp += (_, _) => UpdateLogButtonVisibility();
        Activated += (_, _) => UpdateLogButtonVisibility();
        Deactivate += (_, _) => _logButton.Visible = false;

        var titleFont = new Font("Segoe UI", 22, FontStyle.Bold);
        var labelFont = new Font("Segoe UI", 10, FontStyle.Bold);
        var bodyFont = new Font("Segoe UI", 9);

        var header = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(ClientSize.Width, 142),
            BackColor = Color.White,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        Controls.Add(header);

        var logo = TryLoadLogoImage();
        if (logo is not null)
        {
            var logoBox = new PictureBox
            {
                Location = new Point(24, 18),
                Size = new Size(210, 96),
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White
            };
            header.Controls.Add(logoBox);
        }

        var titleLabel = new Label
        {
            Text = "SybeDex Setup",
            Location = new Point(260, 30),
            Size = new Size(440, 52),
            Font = titleFont,
            ForeColor = _inkColor,
            TextAlign = ContentAlignment.MiddleLeft
        };
        header.Controls.Add(titleLabel);

        var subtitleLabel = new Label
        {
            Text = "Installs the desktop command center for local and remote AI agent work.",
            Location = new Point(262, 86),
            Size = new Size(440, 34),
            Font = bodyFont,
            ForeColor = _mutedColor
        };
        header.Controls.Add(subtitleLabel);

        var divider = new Panel
        {
            Location = new Point(0, 136),
            Size = new Size(ClientSize.Width, 4),
            BackColor = _deepTealColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        header.Controls.Add(divider);

        var accentLine = new Panel
        {
            Location = new Point(0, 140),
            Size = new Size(ClientSize.Width, 2),
            BackColor = _goldColor,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        header.Controls.Add(accentLine);

        var panel = new Panel
        {
            Location = new Point(28, 160),
            Size = new Size(704, 158),
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(panel);

        _statusLabel.Location = new Point(18, 16);
        _statusLabel.Size = new Size(552, 30);
        _statusLabel.Text = "Ready to install SybeDex.";
        _statusLabel.Font = labelFont;
        _statusLabel.ForeColor = _accentColor;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        panel.Controls.Add(_statusLabel);

        _activityLabel.Location = new Point(578, 12);
        _activityLabel.Size = new Size(58, 30);
        _activityLabel.TextAlign = ContentAlignment.MiddleRight;
        _activityLabel.Text = "Ready";
        _activityLabel.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        _activityLabel.ForeColor = _accentColor;
        panel.Controls.Add(_activityLabel);

        _logButton.Text = "?";
        _logButton.Location = new Point(648, 12);
        _logButton.Size = new Size(34, 30);
        _logButton.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _logButton.BackColor = Color.White;
        _logButton.ForeColor = _deepTealColor;
        _logButton.FlatStyle = FlatStyle.Flat;
        _logButton.FlatAppearance.BorderColor = _borderColor;
        _logButton.AccessibleName = "Open setup log folder";
        _logButton.Click += (_, _) => OpenLogLocation();
        _logButton.Visible = false;
        _toolTip.SetToolTip(_logButton, "Open setup log folder");
        panel.Controls.Add(_logButton);

        _progressBar.Location = new Point(18, 52);
        _progressBar.Size = new Size(664, 22);
        _progressBar.Minimum = 0;
        _progressBar.Maximum = 100;
        _progressBar.Value = 100;
        panel.Controls.Add(_progressBar);

        _taskLabel.Location = new Point(18, 86);
        _taskLabel.Size = new Size(664, 22);
        _taskLabel.Text = "Current task: Waiting for you to press Install SybeDex.";
        _taskLabel.Font = bodyFont;
        _taskLabel.ForeColor = _accentColor;
        _taskLabel.AutoEllipsis = true;
        panel.Controls.Add(_taskLabel);

        _detailLabel.Location = new Point(18, 114);
        _detailLabel.Size = new Size(664, 34);
        _detailLabel.Text = "Press Install SybeDex to download, verify, and install the signed MSI package.";
        _detailLabel.Font = bodyFont;
        _detailLabel.ForeColor = _inkColor;
        panel.Controls.Add(_detailLabel);

        _desktopShortcutCheckBox.Checked = _options.CreateDesktopShortcut;
        _startMenuCheckBox.Checked = _options.CreateStartMenuItems;
        _startupCheckBox.Checked = _options.LaunchOnStartup;
        _launchAfterInstallCheckBox.Checked = _options.LaunchAfterInstall;
        _desktopShortcutCheckBox.Text = "Create a desktop shortcut";
        _startMenuCheckBox.Text = "Add Start menu items";
        _startupCheckBox.Text = "Launch on Windows startup";
        _launchAfterInstallCheckBox.Text = "Launch SybeDex after setup";
        var optionX = 28;
        foreach (var checkBox in new[] { _desktopShortcutCheckBox, _startMenuCheckBox, _startupCheckBox, _launchAfterInstallCheckBox })
        {
            checkBox.Location = new Point(optionX, 322);
            checkBox.Size = new Size(176, 24);
            checkBox.Font = bodyFont;
            checkBox.ForeColor = _inkColor;
            Controls.Add(checkBox);
            optionX += 176;
        }

        _installButton.Text = "Install SybeDex";
        _installButton.Location = new Point(630, 350);
        _installButton.Size = new Size(142, 38);
        _installButton.BackColor = _goldColor;
        _installButton.ForeColor = Color.White;
        _installButton.FlatStyle = FlatStyle.Flat;
        _installButton.FlatAppearance.BorderSize = 0;
        _installButton.Click += (_, _) => StartInstall();
        Controls.Add(_installButton);

        _closeButton.Text = "Close";
        _closeButton.Location = new Point(478, 350);
        _closeButton.Size = new Size(142, 38);
        _closeButton.BackColor = Color.White;
        _closeButton.ForeColor = _deepTealColor;
        _closeButton.FlatStyle = FlatStyle.Flat;
        _closeButton.FlatAppearance.BorderColor = _borderColor;
        _closeButton.Click += (_, _) => CloseOrCancel();
        Controls.Add(_closeButton);

        AcceptButton = _installButton;
        _activityTimer.Interval = 140;
        _activityTimer.Tick += (_, _) => UpdateActivity();
        _activityTimer.Start();
        AppendLog("SybeDex setup opened.");
    }

    private void StartInstall()
    {
        // Guards against a second run, for example Enter pressed through AcceptButton while an
        // install is already going.
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        _installButton.Enabled = false;
        _installButton.BackColor = _goldColor;
        _closeButton.Text = "Cancel";
        SetOptionsEnabled(false);
        _installCancellation = new CancellationTokenSource();
        // Check box values are read here on the UI thread, before the work moves to the thread
        // pool, and are then used only as captured values.
        var msiOptions = new LocalSetupMsiOptions(
            _desktopShortcutCheckBox.Checked,
            _startMenuCheckBox.Checked,
            _startupCheckBox.Checked);
        var launchAfterInstall = _launchAfterInstallCheckBox.Checked;
        AppendLog($"Install requested. DataService={_options.DataServiceBaseUri} Channel={_options.ReleaseChannel} DesktopShortcut={msiOptions.CreateDesktopShortcut} StartMenu={msiOptions.CreateStartMenuItems} LaunchOnStartup={msiOptions.LaunchOnStartup} LaunchAfterInstall={launchAfterInstall}");
        ApplyProgress(new LocalSetupProgress("start", "Starting SybeDex setup.", 1));

        // Fire-and-forget task: every exception is caught inside it and reported by posting to the
        // UI thread, so nothing escapes unobserved.
        _ = Task.Run(async () =>
        {
            try
            {
                using var httpClient = new HttpClient();
                // A null trust disables signature checking when unsigned packages are allowed.
                // Otherwise a missing embedded key throws InvalidOperationException, which ends in
                // the general failure handler below.
                var trust = _options.AllowUnsignedPackages
                    ? null
                    : new PackageSignatureTrust(ReadEmbeddedPublicKeyPem(), true);
                var workflow = new LocalSetupWorkflow(httpClient, trust);
                // Progress<T> created on a pool thread has no synchronization context to capture,
                // so its callbacks arrive off the UI thread; ApplyProgress re-posts itself in that
                // case.
                var result = await workflow.InstallAsync(
                    new LocalSetupOptions(
                        _options.DataServiceBaseUri,
                        _options.ReleaseChannel,
                        _options.Platform,
                        ResolvePackageStagingDirectory(),
                        msiOptions,
                        trust,
                        _options.AllowUnsignedPackages),
                    new Progress<LocalSetupProgress>(ApplyProgress),
                    _installCancellation!.Token);

                // A pending reboot suppresses the launch even when the user asked for it.
                var shouldLaunch = launchAfterInstall && !result.RequiresReboot;

                // BeginInvoke only queues the action. Queued actions run in posting order, so this
                // "complete" report shows before the launch messages posted after it.
                BeginInvoke(new Action(() =>
                {
                    ApplyProgress(new LocalSetupProgress("complete", result.RequiresReboot
                        ? "SybeDex installed. Windows may need a reboot to complete setup."
                        : "SybeDex installed.", 100));
                    _installButton.Text = "Installed";
                    _closeButton.Text = "Close";
                }));

                // Stays null when no launch was attempted; the final handler then leaves the
                // install-complete message on screen.
                SybeDexLaunchResult? launchResult = null;
                if (shouldLaunch)
                {
                    BeginInvoke(new Action(() => ApplyProgress(new LocalSetupProgress("launch", "Launching SybeDex. Setup will close after the app is ready.", 100, true))));
                    launchResult = await LaunchSybeDexAsync(_launchReadyFilePath, _installCancellation!.Token);
                }

                // The install button is left disabled with the text "Installed", which makes
                // UpdateActivity's ready check fail, so the pulse stops for good.
                BeginInvoke(new Action(() =>
                {
                    _isRunning = false;
                    _progressBar.Style = ProgressBarStyle.Continuous;
                    _progressBar.Value = 100;
                    _installButton.Text = "Installed";
                    _closeButton.Text = "Close";

                    if (launchResult is null)
                    {
                        return;
                    }

                    ApplyProgress(new LocalSetupProgress("complete", launchResult.Detail, 100));

                    // Only a started process schedules the auto-close; when the launch fails, the
                    // form stays open showing the Start menu hint.
                    if (launchResult.Launched)
                    {
                        ScheduleCloseAfterLaunch();
                    }
                }));
            }
            catch (OperationCanceledException)
            {
                // Cancellation may come from the workflow or from the launch wait. The bar keeps
                // its current value, and the options are unlocked so a new install can start.
                BeginInvoke(new Action(() =>
                {
                    ApplyProgress(new LocalSetupProgress("cancelled", "Setup was cancelled.", Math.Max(0, _progressBar.Value)));
                    _installButton.Enabled = true;
                    _closeButton.Enabled = true;
                    _closeButton.Text = "Close";
                    SetOptionsEnabled(true);
                    _isRunning = false;
                }));
            }
            catch (Exception exception)
            {
                BeginInvoke(new Action(() =>
                {
                    // The exception message then replaces the generic detail text that
                    // ApplyProgress just set, and the full exception, including its stack, goes
                    // only to the log.
                    ApplyProgress(new LocalSetupProgress("failed", "Setup could not finish.", Math.Max(0, _progressBar.Value)));
                    _detailLabel.Text = exception.Message;
                    AppendLog("ERROR: " + exception);
                    _installButton.Enabled = true;
                    _closeButton.Enabled = true;
                    _closeButton.Text = "Close";
                    SetOptionsEnabled(true);
                    _isRunning = false;
                }));
            }
        });
    }

    /// <summary>
    /// While running, this only signals cancellation and disables the button, so repeated clicks
    /// log nothing more. The form is reset later by the install task's cancellation handler.
    /// </summary>
    private void CloseOrCancel()
    {
        if (_isRunning)
        {
            _installCancellation?.Cancel();
            _closeButton.Enabled = false;
            _taskLabel.Text = "Current task: Cancelling setup.";
            _detailLabel.Text = "Cancelling setup.";
            AppendLog("Cancellation requested by user.");
            return;
        }

        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window while an install runs asks for cancellation, as the Close button does,
        // and keeps the form open for the handlers that the install still posts to it.
        if (_isRunning && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            CloseOrCancel();
        }

        base.OnFormClosing(e);
    }

    /// <summary>
    /// May be called from any thread; off the UI thread it re-posts itself with the same report and
    /// returns.
    /// </summary>
    private void ApplyProgress(LocalSetupProgress progress)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ApplyProgress(progress)));
            return;
        }

        _isIndeterminate = progress.IsIndeterminate;
        _progressBar.Style = progress.IsIndeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (!progress.IsIndeterminate)
        {
            // Clamps the percent to the bar's range: 130 becomes 100 and -5 becomes 0. Marquee
            // style ignores Value, so the value is skipped then.
            _progressBar.Value = Math.Max(_progressBar.Minimum, Math.Min(_progressBar.Maximum, progress.Percent));
        }

        _statusLabel.Text = FormatStage(progress.Stage);
        _taskLabel.Text = "Current task: " + FormatTask(progress);
        _detailLabel.Text = progress.Detail;
        // Every report is logged with its percent, including indeterminate ones.
        AppendLog($"{progress.Stage}: {progress.Percent}% - {progress.Detail}");
    }

    /// <summary>
    /// When idle, "Ready" and the pulse appear only while the Install button is enabled and still
    /// has its original text. After a failure or cancellation they resume; after success the label
    /// goes blank.
    /// </summary>
    private void UpdateActivity()
    {
        UpdateLogButtonVisibility();

        if (!_isRunning)
        {
            var isReady = _installButton.Enabled && _installButton.Text == "Install SybeDex";
            _activityLabel.Text = isReady ? "Ready" : "";
            if (isReady)
            {
                PulseInstallButton();
            }
            return;
        }

        // Resets the colour, because the last idle pulse may have left the button at the lighter
        // shade.
        _installButton.BackColor = _goldColor;
        // The index cycles through the four frames, so tick 5 shows frame 1, "/".
        _activityLabel.Text = _activityFrames[_activityIndex % _activityFrames.Length];
        _activityIndex++;

        if (_isIndeterminate)
        {
            _statusLabel.Text = "Installing SybeDex " + _activityLabel.Text;
        }
    }

    /// <summary>
    /// Twelve-step cycle: six ticks gold, then six ticks the lighter gold, about 0.84 s each at 140
    /// ms per tick.
    /// </summary>
    private void PulseInstallButton()
    {
        _pulseIndex = (_pulseIndex + 1) % 12;
        _installButton.BackColor = _pulseIndex < 6 ? _goldColor : _goldPulseColor;
    }

    private void UpdateLogButtonVisibility()
    {
        // Both Control and Shift must be held; the property is assigned only when it changes, to
        // avoid needless relayout every tick.
        var optionHeld = ModifierKeys.HasFlag(Keys.Control) && ModifierKeys.HasFlag(Keys.Shift);
        if (_logButton.Visible != optionHeld)
        {
            _logButton.Visible = optionHeld;
        }
    }

    private void SetOptionsEnabled(bool enabled)
    {
        _desktopShortcutCheckBox.Enabled = enabled;
        _startMenuCheckBox.Enabled = enabled;
        _startupCheckBox.Enabled = enabled;
        _launchAfterInstallCheckBox.Enabled = enabled;
    }

    /// <summary>
    /// Any stage not listed, including an empty one, shows "Preparing setup".
    /// </summary>
    private static string FormatStage(string stage) =>
        stage switch
        {
            "manifest" => "Checking release",
            "download" => "Downloading installer",
            "verify" => "Verifying installer",
            "ready" => "Installer ready",
            "start" => "Starting setup",
            "install" => "Installing SybeDex",
            "launch" => "Launching SybeDex",
            "complete" => "Setup complete",
            "failed" => "Setup failed",
            "cancelled" => "Setup cancelled",
            _ => "Preparing setup"
        };

    /// <summary>
    /// For manifest, download and verify, the task line repeats the detail text from the report.
    /// </summary>
    private static string FormatTask(LocalSetupProgress progress)
    {
        return progress.Stage switch
        {
            "start" => "Starting setup.",
            "manifest" => progress.Detail,
            "download" => progress.Detail,
            "verify" => progress.Detail,
            "ready" => "Installer package is ready; starting Windows Installer next.",
            "install" => "Running Windows Installer silently. This can take a few minutes.",
            "launch" => "Starting the desktop app.",
            "complete" => "Finished.",
            "failed" => "Stopped because setup failed.",
            "cancelled" => "Stopped because setup was cancelled.",
            _ => progress.Detail
        };
    }

    private static string ResolvePackageStagingDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SybeDex",
            "Setup",
            "packages");

    private static string ResolveSetupLogDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SybeDex",
            "Setup",
            "logs");

    /// <summary>
    /// Timestamped to the second, so two setup windows opened in the same second append to one
    /// file.
    /// </summary>
    private static string ResolveSetupLogFilePath() =>
        Path.Combine(
            ResolveSetupLogDirectory(),
            $"BeldaZa-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.log");

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which keeps the file name plain.
    /// </summary>
    private static string ResolveLaunchReadyFilePath() =>
        Path.Combine(
            ResolveSetupLogDirectory(),
            $"SybeDexLaunchReady-{Guid.NewGuid():N}.txt");

    /// <summary>
    /// LaunchSybeDexAsync checks that this path exists before starting anything.
    /// </summary>
    private static string ResolveClientExecutablePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "SybeDex",
            "LocalClient",
            "SybeDex.exe");

    /// <summary>
    /// Selects the log file in Explorer when it exists, otherwise opens the log folder. Any failure
    /// falls back to a dialog that shows the path.
    /// </summary>
    private void OpenLogLocation()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath) ?? ResolveSetupLogDirectory());
            var fileExists = File.Exists(_logFilePath);
            var arguments = fileExists
                ? $"/select,\"{_logFilePath}\""
                : $"\"{ResolveSetupLogDirectory()}\"";
            var startInfo = new ProcessStartInfo("explorer.exe", arguments)
            {
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                $"Setup log: {_logFilePath}\r\n\r\n{exception.Message}",
                "SybeDex Setup Log",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    private void AppendLog(string message)
    {
        try
        {
            // The folder is ensured before every write, so logging still works if the folder is
            // removed while setup runs.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath) ?? ResolveSetupLogDirectory());
            File.AppendAllText(_logFilePath, $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Logging is diagnostic only and must not block setup.
        }
    }

    /// <summary>
    /// Disables Close so the countdown cannot be interrupted. _isRunning is already false when the
    /// timer fires, so OnFormClosing lets the close go through.
    /// </summary>
    private void ScheduleCloseAfterLaunch()
    {
        _closeButton.Enabled = false;
        _autoCloseTimer?.Stop();
        _autoCloseTimer?.Dispose();
        _autoCloseTimer = new System.Windows.Forms.Timer
        {
            Interval = 1500
        };
        _autoCloseTimer.Tick += (_, _) =>
        {
            _autoCloseTimer?.Stop();
            _autoCloseTimer?.Dispose();
            _autoCloseTimer = null;
            Close();
        };
        _autoCloseTimer.Start();
    }

    /// <summary>
    /// Returns Launched true whenever a process started, even if it never signalled ready; both
    /// cases close setup. Cancellation is rethrown so the caller's cancellation handler runs, and
    /// the marker file is always removed.
    /// </summary>
    private async Task<SybeDexLaunchResult> LaunchSybeDexAsync(string launchReadyFilePath, CancellationToken cancellationToken)
    {
        var executablePath = ResolveClientExecutablePath();
        if (!File.Exists(executablePath))
        {
            return new SybeDexLaunchResult(false, false, "SybeDex installed, but setup could not find SybeDex.exe. Open SybeDex from the Start Menu.");
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(launchReadyFilePath) ?? ResolveSetupLogDirectory());
            if (File.Exists(launchReadyFilePath))
            {
                // Removes a stale marker first, so only a file written by this launch counts as
                // the ready signal.
                File.Delete(launchReadyFilePath);
            }

            var startInfo = new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? Environment.CurrentDirectory,
                Arguments = "--sybedex-setup-ready-file " + QuoteWindowsArgument(launchReadyFilePath),
                WindowStyle = ProcessWindowStyle.Normal
            };
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is null)
            {
                return new SybeDexLaunchResult(false, false, "SybeDex installed, but setup could not start SybeDex.exe. Open SybeDex from the Start Menu.");
            }

            var ready = await WaitForSybeDexLaunchAsync(process, launchReadyFilePath, cancellationToken);
            return new SybeDexLaunchResult(
                true,
                ready,
                ready
                    ? "SybeDex is open. Setup will close automatically."
                    : "SybeDex is opening. Setup will close automatically.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            AppendLog("failed to launch SybeDex after install: " + exception);
            return new SybeDexLaunchResult(false, false, "SybeDex installed, but setup could not launch it. Open SybeDex from the Start Menu.");
        }
        finally
        {
            try
            {
                if (File.Exists(launchReadyFilePath))
                {
                    File.Delete(launchReadyFilePath);
                }
            }
            catch
            {
                // The app can still open even if cleanup of this temp marker fails.
            }
        }
    }

    /// <summary>
    /// Polls every 250 ms for up to 20 seconds. Ready means the marker exists or the process has a
    /// main window; an exited process means not ready. If querying the process throws, only the
    /// marker decides.
    /// </summary>
    private static async Task<bool> WaitForSybeDexLaunchAsync(System.Diagnostics.Process process, string launchReadyFilePath, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (File.Exists(launchReadyFilePath))
            {
                return true;
            }

            try
            {
                if (process.HasExited)
                {
                    return false;
                }

                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    return true;
                }
            }
            catch
            {
                return File.Exists(launchReadyFilePath);
            }

            await Task.Delay(250, cancellationToken);
        }

        try
        {
            // At the deadline, a process that is still running counts as ready.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b".
    /// </summary>
    private static string QuoteWindowsArgument(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Returns the PEM text as stored; a missing resource throws instead of returning an empty key.
    /// </summary>
    private static string ReadEmbeddedPublicKeyPem()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SybeDex.UpdatePublicKey.pem")
            ?? throw new InvalidOperationException("SybeDex setup public key resource was not embedded.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static Icon? TryLoadIcon()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SybeDex.SetupIcon.ico");
            if (stream is not null)
            {
                using var icon = new Icon(stream);
                // Returns a clone, so the returned icon does not depend on the disposed stream.
                // Without the resource, it falls back to the executable's own icon, and any error
                // yields null.
                return (Icon)icon.Clone();
            }

            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            return null;
        }
    }

    private static Image? TryLoadLogoImage()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SybeDex.SetupLogo.png");
            if (stream is null)
            {
                return null;
            }

            using var image = Image.FromStream(stream);
            // Image.FromStream needs its stream for the image's lifetime, so the image is copied
            // into a new Bitmap before the stream is disposed.
            return new Bitmap(image);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Launched means a process was started; Ready means it signalled readiness in time; Detail is
    /// the text shown in the form.
    /// </summary>
    private sealed record SybeDexLaunchResult(bool Launched, bool Ready, string Detail);
}
