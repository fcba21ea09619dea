using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;
using Dravodex.Core.Support;
using Dravodex.Windows.Platform;

namespace Dravodex.Tray;

/// <summary>
/// A printer in the tray, not a console. Sits in the system tray, shows a coloured dot
/// - calm and obvious - and does everything from a menu a shop owner can read without help.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TrayApplication : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly IAgentLogger _logger;
    private readonly FileAgentLogger _fileLog = new();
    /// <summary>
    /// Holds the 200 most recent log lines for the configuration window to show.
    /// </summary>
    private readonly RecordingAgentLogger _recent = new(200);
    private CancellationTokenSource? _running;
    private AgentHost? _host;
    private AgentStatus _status = AgentStatus.Stopped;
    private ConfigurationWindow? _configuration;
    private bool _updating;

    public TrayApplication()
    {
        // A tray app has no console, so the file log is where its diagnostics go; the
        // recent lines are also kept for the configuration window.
        _logger = new FanOutLogger(_fileLog, _recent);

        _icon = new NotifyIcon
        {
            Icon = StatusIcon.For(AgentStatus.Stopped),
            Visible = true,
            Text = "Dravodex",
        };
        _icon.ContextMenuStrip = new ContextMenuStrip();
        // The menu's handle is made now, on the UI thread, so that SetStatus can tell a report
        // from another thread by InvokeRequired before the menu has ever been opened.
        _ = _icon.ContextMenuStrip.Handle;
        _icon.ContextMenuStrip.Opening += (_, _) => BuildMenu();
        _icon.DoubleClick += (_, _) => ShowConfiguration();

        // Start must run before Announce, because Announce decides between "running" and "needs
        // setting up" from whether Start set _host.
        Start();
        Announce();
    }

    /// <summary>
    /// A tray app the operator starts and then forgets about looks dead. One balloon at
    /// start says where it lives, or that it still needs setting up.
    /// </summary>
    private void Announce()
    {
        var configured = _host?.Settings is not null;

        _icon.BalloonTipTitle = configured ? "Dravodex is running" : "Dravodex needs setting up";
        _icon.BalloonTipText = configured
            ? "It sits here in the system tray. Double-click to see your printers."
            : "Double-click here to connect this computer to Dravodex.";
        _icon.BalloonTipIcon = ToolTipIcon.Info;
        _icon.ShowBalloonTip(4_000);
    }

    private void Start()
    {
        // The host is kept only if TryPrepare succeeds, so _host stays null, and Settings
        // unreadable, until the computer is set up.
        var host = new AgentHost(_logger, AgentVersion.Current);

        // Not yet set up is the normal state on a new machine, not an error - the menu
        // offers setup. Nothing to run until then.
        if (!host.TryPrepare())
        {
            host.Dispose();
            SetStatus(AgentStatus.Stopped);
            return;
        }

        _host = host;
        _running = new CancellationTokenSource();
        // Subscribed before RunAsync begins, so no status change made during the run is missed.
        host.Agent.OnStatusChanged += SetStatus;

        // Fire and forget on the thread pool. The lambda catches and logs whatever
        // RunAsync throws, so the Task never faults.
        _ = Task.Run(async () =>
        {
            // Cancelling _running is the normal way to stop. The resulting
            // OperationCanceledException is swallowed, so shutdown is not logged as a failure.
            try { await host.RunAsync(_running.Token); }
            catch (OperationCanceledException) { }
            catch (Exception e) { _logger.Error($"Agent stopped: {e.Message}"); }
        });
    }

    private void SetStatus(AgentStatus status)
    {
        // Stored at once on any thread so BuildMenu reads the latest status; only the icon and
        // tooltip wait for the UI thread.
        _status = status;

        // The agent can report from a thread-pool thread; the icon is updated on the UI
        // thread, which the context menu belongs to.
        if (_icon.ContextMenuStrip?.InvokeRequired == true)
        {
            _icon.ContextMenuStrip.BeginInvoke(() => ApplyStatus(status));
            return;
        }

        ApplyStatus(status);
    }

    private void ApplyStatus(AgentStatus status)
    {
        _icon.Icon = StatusIcon.For(status);

        // NotifyIcon.Text takes at most 63 characters; drop the device name when it does not fit.
        var deviceName = _host?.Settings?.DeviceName;
        var detail = StatusIcon.Describe(status);
        // For example, a 30-character device name with "Ready to print" gives 11 + 30 + 3 + 14 =
        // 58 characters and fits, while a 40-character name gives 68, so the name is dropped.
        var tooltip = deviceName is null ? null : $"Dravodex — {deviceName} — {detail}";
        _icon.Text = tooltip is not null && tooltip.Length <= 63
            ? tooltip
            : $"Dravodex — {detail}";
    }

    private void BuildMenu()
    {
        var menu = _icon.ContextMenuStrip!;
        // The menu is rebuilt every time it opens, so it always reflects the current status,
        // settings and update state.
        menu.Items.Clear();

        menu.Items.Add(new ToolStripMenuItem(StatusIcon.Describe(_status)) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());

        var settings = _host?.Settings;
        if (settings is not null)
        {
            // One window for everything - a shop owner should not have to work out
            // which of a dozen menu entries they wanted.
            var open = Item("Open Dravodex…", ShowConfiguration);
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(open);

            menu.Items.Add(Item("Open dashboard in browser", () => OpenUrl(settings.ServerUrl)));
        }
        else
        {
            menu.Items.Add(new ToolStripMenuItem("This computer is not set up yet") { Enabled = false });
            menu.Items.Add(Item("Connect this computer…", ShowSetup));
        }

        // New versions are offered here and wait for this click - nothing is installed
        // automatically.
        var update = _host?.Agent?.AvailableUpdate;
        if (update is not null)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem(
                update.Required
                    ? $"Dravodex {update.Version} is required"
                    : $"Dravodex {update.Version} is available") { Enabled = false });

            // Click handlers are Actions, so the returned Task is discarded; InstallUpdateAsync
            // handles its own outcomes, and _updating blocks a second install.
            var install = Item($"Update to {update.Version} now", () => InstallUpdateAsync(update));
            install.Font = new Font(install.Font, FontStyle.Bold);
            install.Enabled = !_updating;
            if (_updating) install.Text = "Updating…";
            menu.Items.Add(install);

            if (!string.IsNullOrWhiteSpace(update.NotesUrl))
                menu.Items.Add(Item("What's new…", () => OpenUrl(update.NotesUrl!)));
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item("Quit Dravodex", Quit));
    }

    private void ShowConfiguration()
    {
        // Only one configuration window exists at a time; a second request brings the existing one
        // forward.
        if (_configuration is not null && !_configuration.IsDisposed)
        {
            if (_configuration.WindowState == FormWindowState.Minimized)
                _configuration.WindowState = FormWindowState.Normal;

            _configuration.Activate();
            return;
        }

        _configuration = new ConfigurationWindow(_host, _recent, () => _status, ShowSetup);
        // Setting the field to null on close means the next request builds a fresh window instead
        // of reusing a disposed one.
        _configuration.FormClosed += (_, _) => _configuration = null;
        _configuration.Show();
        _configuration.Activate();
    }

    /// <summary>
    /// Downloads and installs the announced update. No console, so a balloon says how
    /// it went.
    /// </summary>
    private async Task InstallUpdateAsync(AgentUpdate update)
    {
        // Stops a second click from starting another install while one is in progress; _updating
        // is reset in finally whatever the outcome.
        if (_updating) return;
        _updating = true;
        try
        {
            _icon.ShowBalloonTip(3_000, "Dravodex", $"Downloading version {update.Version}…", ToolTipIcon.Info);

            var updater = new AgentUpdater(_logger);
            var outcome = await updater.InstallAsync(update);

            switch (outcome)
            {
                case AgentUpdater.Outcome.Completed:
                    // No balloon on success.
                    break;
                case AgentUpdater.Outcome.Cancelled:
                    _icon.ShowBalloonTip(
                        4_000, "Dravodex",
                        "Update cancelled. Dravodex is still running the current version.",
                        ToolTipIcon.Info);
                    break;
                default:
                    _icon.ShowBalloonTip(
                        5_000, "Dravodex",
                        "The update could not be installed. Open Dravodex for details.",
                        ToolTipIcon.Warning);
                    break;
            }
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// First-run enrolment, done the way a shop owner expects: a window with a field,
    /// not a PowerShell command and a console. Works whether the agent was never
    /// configured or was configured and has been removed — only the setup code matters.
    /// </summary>
    private void ShowSetup()
    {
        using var window = new SetupWindow(AgentVersion.Current);
        // Nothing changes unless enrolment succeeded and the dialog returned OK.
        if (window.ShowDialog() != DialogResult.OK) return;

        // Restart the agent on the new settings; StopAgent does nothing when none was running.
        StopAgent();
        Start();
        // A configuration window built on the old host, or on none, is closed so that the one
        // shown is built on the new host.
        _configuration?.Close();
        ShowConfiguration();

        _icon.BalloonTipTitle = "Connected";
        _icon.BalloonTipText = $"This computer is set up as \"{window.DeviceName}\".";
        _icon.BalloonTipIcon = ToolTipIcon.Info;
        _icon.ShowBalloonTip(4_000);
    }

    private static void OpenUrl(string target)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true,
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException)
        {
            // No browser available — nothing sensible to do with a tray icon.
        }
    }

    private void Quit()
    {
        StopAgent();

        // NotifyIcon removes itself from the tray on Dispose - without it the icon
        // lingers until the mouse moves over it.
        _icon.Visible = false;
        _icon.Dispose();
        _fileLog.Dispose();

        // ExitThread ends the message loop that is running this context.
        ExitThread();
    }

    private void StopAgent()
    {
        _running?.Cancel();
        _running?.Dispose();
        _running = null;

        _host?.Dispose();
        _host = null;
    }

    private static ToolStripMenuItem Item(string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => action();
        return item;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopAgent();
            _icon.Dispose();
            _fileLog.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>Writes every message to each of several loggers.</summary>
internal sealed class FanOutLogger : IAgentLogger
{
    private readonly IAgentLogger[] _targets;

    public FanOutLogger(params IAgentLogger[] targets)
    {
        _targets = targets;
    }

    public void Debug(string message) => Each(l => l.Debug(message));
    public void Info(string message) => Each(l => l.Info(message));
    public void Error(string message) => Each(l => l.Error(message));

    private void Each(Action<IAgentLogger> write)
    {
        foreach (var target in _targets) write(target);
    }
}
