/*
 * A settings window reports the agent's connection state, the printers it sees, its activity log
 * and this computer's stored connection. The constructor builds a header and three tabs, then runs
 * one full Reload. After that, a two-second timer runs light reloads that refresh the status dot,
 * header text and log transcript. The printer list is enumerated again only on full reloads: at
 * construction and from "Check again". ShowEmptyState switches the Printers tab between the list
 * and a centred message panel. The "This computer" tab shows connection details with a disconnect
 * button when the host has settings. Otherwise it offers a connect button that closes the window
 * and then invokes the setup callback.
 */
using System.Diagnostics;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;
using Dravodex.Core.Support;
using Dravodex.Windows.Platform;

namespace Dravodex.Tray;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ConfigurationWindow : Form
{
    /// <summary>
    /// Null means there is no connected host, and every use goes through ?. so each part of the
    /// window falls back to its "not connected" form.
    /// </summary>
    private readonly AgentHost? _host;
    private readonly RecordingAgentLogger _log;
    /// <summary>
    /// Polled on every reload instead of stored, so the header follows status changes while the
    /// window stays open.
    /// </summary>
    private readonly Func<AgentStatus> _status;
    /// <summary>
    /// Invoked only after this window has closed, from the connect button.
    /// </summary>
    private readonly Action _onSetupRequested;

    private readonly Label _statusText = new() { AutoSize = true };
    private readonly Label _statusDetail = new() { AutoSize = true };
    private readonly Panel _statusDot = new();
    private readonly ListView _printers = new();
    private readonly Panel _printersEmpty = new();
    private readonly Label _emptyHeadline = new() { AutoSize = true };
    private readonly Label _emptyBody = new() { AutoSize = true };
    private readonly TextBox _activity = new();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so Reload can write to controls directly without
    /// marshalling.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 2000 };

    public ConfigurationWindow(AgentHost? host, RecordingAgentLogger log, Func<AgentStatus> status, Action onSetupRequested)
    {
        _host = host;
        _log = log;
        _status = status;
        _onSetupRequested = onSetupRequested;

        Text = "Dravodex";
        StartPosition = FormStartPosition.CenterScreen;
        // Falls back to the inherited font when the system message-box font is unavailable.
        Font = SystemFonts.MessageBoxFont ?? Font;
        BackColor = Theme.Ground;
        MinimumSize = new Size(620, 460);

        // The icon is looked up as a manifest resource scoped by this type's namespace; an
        // ArgumentException means it wasn't found.
        try { Icon = new Icon(typeof(ConfigurationWindow), "dravodex.ico"); }
        catch (ArgumentException) { /* No icon embedded — the window keeps its default. */ }

        // A sensible working size that fits on a 1366×768 laptop, with a floor so nothing collapses.
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // For a 1366×728 working area, the width 683 stays within 680–940, while the height 451
        // (728 × 0.62) is raised to the 500 floor.
        ClientSize = new Size(
            Math.Clamp(screen.Width / 2, 680, 940),
            Math.Clamp((int)(screen.Height * 0.62), 500, 760));

        // The body is added before the header because WinForms docks the last-added control first,
        // so the Top header claims its strip and the Fill body takes the rest; reversing them
        // would let the body sit under the header.
        Controls.Add(BuildBody());
        Controls.Add(BuildHeader());

        // Ticks skip the printer enumeration; only the status, detail line and log are refreshed.
        _refresh.Tick += (_, _) => Reload(full: false);
        _refresh.Start();
        // Runs after both builders because Reload writes into controls they configure.
        Reload(full: true);
    }

    private Control BuildHeader()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78,
            BackColor = Theme.Surface,
            Padding = new Padding(24, 16, 24, 16),
        };
        header.Paint += (_, e) =>
        {
            // Hairline at the foot of the header: the only seam between chrome and content.
            using var line = new Pen(Theme.Line);
            // Drawn at Height - 1 so the line falls inside the panel's client area.
            e.Graphics.DrawLine(line, 0, header.Height - 1, header.Width, header.Height - 1);
        };

        _statusDot.Size = new Size(10, 10);
        _statusDot.Margin = new Padding(0, 7, 10, 0);
        // The dot's colour lives in BackColor and is painted as an antialiased ellipse; the -1
        // keeps the edge from clipping.
        _statusDot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_statusDot.BackColor);
            e.Graphics.FillEllipse(brush, 0, 0, _statusDot.Width - 1, _statusDot.Height - 1);
        };

        _statusText.Font = Theme.Heading(13);
        _statusText.ForeColor = Theme.Text;
        _statusText.Margin = new Padding(0);

        _statusDetail.Font = Theme.Body(9);
        _statusDetail.ForeColor = Theme.Muted;
        _statusDetail.Margin = new Padding(0, 2, 0, 0);
        // A zero height with a 620 px width cap makes the auto-sized label wrap and grow
        // downwards.
        _statusDetail.MaximumSize = new Size(620, 0);

        var textStack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Margin = new Padding(0),
        };
        textStack.Controls.Add(_statusText);
        textStack.Controls.Add(_statusDetail);

        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = true,
        };
        row.Controls.Add(_statusDot);
        row.Controls.Add(textStack);
        header.Controls.Add(row);
        return header;
    }

    private Control BuildBody()
    {
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Padding = new Point(12, 8),
        };
        tabs.TabPages.Add(BuildPrintersTab());
        tabs.TabPages.Add(BuildActivityTab());
        tabs.TabPages.Add(BuildComputerTab());
        return tabs;
    }

    private TabPage BuildPrintersTab()
    {
        var page = new TabPage("Printers")
        {
            BackColor = Theme.Ground,
            Padding = new Padding(16),
        };

        _printers.View = View.Details;
        _printers.FullRowSelect = true;
        _printers.MultiSelect = false;
        _printers.HideSelection = false;
        _printers.Dock = DockStyle.Fill;
        _printers.BorderStyle = BorderStyle.FixedSingle;
        _printers.BackColor = Theme.Surface;
        _printers.OwnerDraw = false;
        _printers.Columns.Add("Printer", 260);
        _printers.Columns.Add("Type", 150);
        _printers.Columns.Add("Status", 110);
        // A width of -2 sizes the last column to fill the remaining width.
        _printers.Columns.Add("Detail", -2);

        _printersEmpty.Dock = DockStyle.Fill;
        _printersEmpty.BackColor = Theme.Surface;
        _printersEmpty.Visible = false;
        _printersEmpty.Padding = new Padding(40);

        _emptyHeadline.Font = Theme.Heading(11);
        _emptyHeadline.ForeColor = Theme.Text;
        _emptyHeadline.Margin = new Padding(0, 0, 0, 8);
        _emptyBody.Font = Theme.Body(9);
        _emptyBody.ForeColor = Theme.Muted;
        _emptyBody.MaximumSize = new Size(460, 0);

        var emptyStack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Anchor = AnchorStyles.None,
        };
        emptyStack.Controls.Add(_emptyHeadline);
        emptyStack.Controls.Add(_emptyBody);
        _printersEmpty.Controls.Add(emptyStack);
        // Centres the message with a 32 px floor, e.g. a 600 px panel and 460 px stack give Left
        // 70, while a 400 px panel would give -30 and is held at 32.
        _printersEmpty.Resize += (_, _) =>
        {
            emptyStack.Left = Math.Max(32, (_printersEmpty.Width - emptyStack.Width) / 2);
            emptyStack.Top = Math.Max(32, (_printersEmpty.Height - emptyStack.Height) / 2);
        };

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            Padding = new Padding(0, 12, 0, 0),
            BackColor = Color.Transparent,
        };
        var refresh = Theme.PrimaryButton("Check again");
        refresh.Click += (_, _) => Reload(full: true);
        var dashboard = Theme.Secondary("Open dashboard");
        dashboard.Click += (_, _) => OpenDashboard();
        footer.Controls.Add(refresh);
        footer.Controls.Add(dashboard);

        // The footer is added last so it docks at the bottom first; the list and empty panel both
        // Fill the remainder and ShowEmptyState decides which one is visible.
        page.Controls.Add(_printersEmpty);
        page.Controls.Add(_printers);
        page.Controls.Add(footer);
        return page;
    }

    private TabPage BuildActivityTab()
    {
        var page = new TabPage("Activity")
        {
            BackColor = Theme.Ground,
            Padding = new Padding(16),
        };

        _activity.Multiline = true;
        _activity.ReadOnly = true;
        _activity.ScrollBars = ScrollBars.Both;
        _activity.WordWrap = false;
        _activity.Dock = DockStyle.Fill;
        _activity.BorderStyle = BorderStyle.FixedSingle;
        _activity.BackColor = Theme.Surface;
        _activity.ForeColor = Theme.Text;
        // Monospace text half a point smaller than the window font.
        _activity.Font = Theme.Monospace(Font.SizeInPoints - 0.5f);

        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            Padding = new Padding(0, 12, 0, 0),
        };
        var open = Theme.Secondary("Open log folder");
        // The folder is derived from the default log file path, which must have a directory part.
        open.Click += (_, _) => Open(Path.GetDirectoryName(FileAgentLogger.DefaultPath())!);
        var copy = Theme.Secondary("Copy to clipboard");
        // Clipboard.SetText rejects an empty string, hence the length check.
        copy.Click += (_, _) => { if (_activity.TextLength > 0) Clipboard.SetText(_activity.Text); };
        footer.Controls.Add(open);
        footer.Controls.Add(copy);

        page.Controls.Add(_activity);
        page.Controls.Add(footer);
        return page;
    }

    private TabPage BuildComputerTab()
    {
        var page = new TabPage("This computer")
        {
            BackColor = Theme.Ground,
            Padding = new Padding(24),
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Each call adds a label and a value, filling both columns of one table row; the value is
        // a borderless read-only TextBox so it can be selected and copied.
        void Row(string label, string value)
        {
            layout.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = Theme.Body(9),
                Margin = new Padding(0, 5, 24, 8),
            });
            layout.Controls.Add(new TextBox
            {
                Text = value,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Ground,
                ForeColor = Theme.Text,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 4, 0, 8),
            });
        }

        var settings = _host?.Settings;
        if (settings is not null)
        {
            Row("Name", settings.DeviceName);
            Row("Server", settings.ServerUrl);
            Row("Version", AgentVersion.Current);

            var disconnect = Theme.Secondary("Disconnect this computer…");
            disconnect.ForeColor = Theme.Alert;
            disconnect.Margin = new Padding(0, 16, 0, 0);
            disconnect.Click += (_, _) => Disconnect();
            // The empty label fills the first column so the disconnect button lines up under the
            // values.
            layout.Controls.Add(new Label { Text = string.Empty, AutoSize = true });
            layout.Controls.Add(disconnect);
        }
        else
        {
            var message = new Label
            {
                Text = "This computer isn't connected to Dravodex yet.",
                AutoSize = true,
                ForeColor = Theme.Text,
                Margin = new Padding(0, 0, 0, 16),
            };
            layout.Controls.Add(message);
            // Spanning both columns pushes the setup button onto the next row in the first column.
            layout.SetColumnSpan(message, 2);

            var setup = Theme.PrimaryButton("Connect this computer…");
            setup.Click += (_, _) =>
            {
                // The window closes before the callback runs.
                Close();
                _onSetupRequested();
            };
            layout.Controls.Add(setup);
        }

        page.Controls.Add(layout);
        return page;
    }

    private void Reload(bool full)
    {
        // Read once, so the dot colour, heading and detail line all describe the same status.
        var status = _status();

        _statusDot.BackColor = status switch
        {
            AgentStatus.Connected => Theme.Signal,
            AgentStatus.RealtimeUnavailable or AgentStatus.Degraded => Theme.Warn,
            AgentStatus.CredentialRejected => Theme.Alert,
            _ => Theme.Faint,
        };
        // Required because the Paint handler reads BackColor only when the dot repaints.
        _statusDot.Invalidate();
        _statusText.Text = StatusIcon.Describe(status);

        if (full)
            ReloadPrinters();

        // printerCount is read from the list after any printer reload, so the header shows the
        // count of this pass.
        var printerCount = _printers.Items.Count;
        _statusDetail.Text = status switch
        {
            AgentStatus.RealtimeUnavailable =>
                "Labels arrive up to 15 seconds later than usual. Nothing is wrong with this computer — ask whoever set up your Dravodex server to check it.",
            AgentStatus.CredentialRejected => "This computer's access was removed in the dashboard.",
            _ => _host?.Settings is { } s ? $"{s.DeviceName} · {printerCount} {(printerCount == 1 ? "printer" : "printers")}" : "Not connected to Dravodex",
        };

        // Text is replaced only when the transcript changed, so the two-second ticks don't reset
        // the scroll position or selection.
        var lines = _log.Lines;
        var transcript = lines.Count == 0 ? "Nothing logged yet." : string.Join(Environment.NewLine, lines);
        if (_activity.Text != transcript)
        {
            _activity.Text = transcript;
            // Moving the caret to the end and scrolling keeps the newest log line in view.
            _activity.SelectionStart = _activity.TextLength;
            _activity.ScrollToCaret();
        }
    }

    private void ReloadPrinters()
    {
        // BeginUpdate is paired with EndUpdate in the finally, so a failed enumeration never
        // leaves the list frozen.
        _printers.BeginUpdate();
        _printers.Items.Clear();
        try
        {
            // With no host, the loop sees an empty sequence and the empty-state message appears.
            foreach (var printer in _host?.Printers.Enumerate() ?? Array.Empty<ReportedPrinter>())
            {
                var item = new ListViewItem(printer.Name);
                item.SubItems.Add(Describe(printer.Language));
                // Any status other than the exact string "online", including null, shows as "Not
                // ready" and greys the row.
                item.SubItems.Add(printer.Status == "online" ? "Ready" : "Not ready");
                item.SubItems.Add(printer.StatusMessage ?? string.Empty);
                if (printer.Status != "online")
                    item.ForeColor = Theme.Muted;
                _printers.Items.Add(item);
            }

            ShowEmptyState(_printers.Items.Count == 0,
                headline: "No printers found yet",
                body: "Dravodex drives the printers this computer can already see. Add them in Windows under Settings → Printers & scanners, then choose Check again. Network label printers can also be added by address in the Dravodex dashboard.");
        }
        catch (Exception e)
        {
            // Drops rows added before the failure, so the error panel never sits over a partial
            // list.
            _printers.Items.Clear();
            ShowEmptyState(true, "Couldn't read the printer list", e.Message);
            // Set after ShowEmptyState, because that method resets the headline to the normal text
            // colour.
            _emptyHeadline.ForeColor = Theme.Alert;
        }
        finally
        {
            _printers.EndUpdate();
        }
    }

    private void ShowEmptyState(bool empty, string headline, string body)
    {
        _emptyHeadline.Text = headline;
        // Resetting here keeps an earlier failure's alert colour from carrying into a later
        // successful pass.
        _emptyHeadline.ForeColor = Theme.Text;
        _emptyBody.Text = body;
        _printersEmpty.Visible = empty;
        _printers.Visible = !empty;
        if (empty)
        {
            _printersEmpty.BringToFront();
            _printersEmpty.PerformLayout();
            // The one-pixel nudge raises Resize, so the centring handler runs again with the new
            // text's size.
            _printersEmpty.Height += 1;   // Force the anchor/resize pass to re-centre.
            _printersEmpty.Height -= 1;
        }
    }

    /// <summary>
    /// Languages not listed here, including any added later, show as "Not identified".
    /// </summary>
    private static string Describe(PrinterLanguage language) => language switch
    {
        PrinterLanguage.Zpl => "Zebra (ZPL)",
        PrinterLanguage.Tspl2 => "TSC / Xprinter",
        PrinterLanguage.DymoRaster => "Dymo",
        PrinterLanguage.Pdf => "Document",
        _ => "Not identified",
    };

    private void OpenDashboard()
    {
        // Without settings there is no server URL, and the button does nothing.
        if (_host?.Settings is { } settings)
            Open(settings.ServerUrl);
    }

    private void Disconnect()
    {
        // Button2 makes No the default, so pressing Enter does not disconnect.
        var answer = MessageBox.Show(
            "Disconnect this computer from Dravodex?\n\nIt will stop printing until it is set up again with a new code.",
            "Dravodex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
            return;

        // Deleting the token and the saved settings removes this computer's stored connection; the
        // running host keeps going until Dravodex restarts, as the message says.
        var secrets = new DpapiCredentialStore();
        // Both the token and the settings are deleted before the confirmation appears.
        secrets.DeleteToken();
        secrets.DeleteSettings();
        MessageBox.Show("Disconnected. Restart Dravodex to set this computer up again.", "Dravodex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    // File explorer will hand a folder *path* to UseShellExecute happily — but for an https URL
    // Windows needs to have a browser handler registered, which it does, while every other
    // scheme is an error dialog. Everything here is either a URL or our own log path.
    private static void Open(string target)
    {
        // A folder path example: Windows shows a folder window in place of a browser for a
        // path rather than a URL, which is exactly what "Open log folder" wants.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException) { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is stopped before the controls are disposed, so no tick can call Reload on
            // a disposed window.
            _refresh.Stop();
            _refresh.Dispose();
        }
        base.Dispose(disposing);
    }
}
