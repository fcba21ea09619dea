using System;
using System.Drawing;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravodex.Core.Agent;
using Dravodex.Core.Support;
using Dravodex.Windows.Platform;

namespace Dravodex.Tray;

/// <summary>
/// Enrolment needs somewhere to type, and a console window is not that place for a
/// shop computer. This asks for the code Dravodex already showed on screen, enrols this
/// computer, and closes.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SetupWindow : Form
{
    private readonly string _agentVersion;
    /// <summary>
    /// CharacterCasing.Upper makes the field hold capitals whatever the user types, so a code
    /// pasted or typed in lower case reaches enrolment in upper case.
    /// </summary>
    private readonly TextBox _code = new()
    {
        CharacterCasing = CharacterCasing.Upper,
#if NET
        PlaceholderText = "PRNT-XXXX-XXXX",
#endif
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 2, 0, 10),
    };
    /// <summary>
    /// Hidden until the checkbox is ticked. ConnectAsync reads its text only while the box is
    /// checked, so anything left here after unticking is ignored.
    /// </summary>
    private readonly TextBox _server = new()
    {
        Visible = false,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 2, 0, 10),
    };
    private readonly CheckBox _useOtherServer = new()
    {
        Text = "Use a different server",
        AutoSize = true,
        Margin = new Padding(0, 0, 0, 4),
    };
    /// <summary>
    /// Dock and a MaximumSize width are both set, so a long message wraps at 360 pixels instead of
    /// widening the dialog.
    /// </summary>
    private readonly Label _error = new()
    {
        ForeColor = Color.Firebrick,
        AutoSize = false,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 4, 0, 8),
    };
    private readonly Button _connect = new() { Text = "Connect", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };

    /// <summary>The device name the server assigned, readable by whoever shows the dialog.</summary>
    public string DeviceName { get; private set; } = string.Empty;

    public SetupWindow(string agentVersion)
    {
        _agentVersion = agentVersion;
        Text = "Connect this computer to Dravodex";
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(16),
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        var instruction = new Label
        {
            Text = "Open Dravodex in your browser, go to Computers → Add a computer, and copy the "
                 + "code it shows you. Codes last a few minutes.",
            AutoSize = true,
            MaximumSize = new Size(360, 0),
            Margin = new Padding(0, 0, 0, 12),
        };
        var label = new Label
        {
            Text = "Setup code",
            AutoSize = true,
            Margin = new Padding(0),
        };

        // Showing the field also moves focus into it, so the user can type the server name
        // straight after ticking the box.
        _useOtherServer.CheckedChanged += (_, _) =>
        {
            _server.Visible = _useOtherServer.Checked;

            if (_useOtherServer.Checked)
                _server.Focus();
        };
#if NET
        _server.PlaceholderText = "manage.agentserver.example";
#endif

        // Must follow the initialiser's AutoSize = false: with AutoSize on and only a maximum
        // width, the label grows downwards to fit the message and wraps.
        _error.MaximumSize = new Size(360, 0); _error.AutoSize = true;

        // Right to left: Cancel sits at the far edge, Connect to its left.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 8, 0, 0),
            WrapContents = false,
        };

        // Clicking Cancel and pressing Escape (through CancelButton) both end here with
        // DialogResult.Cancel, which ShowSetup treats as "do nothing".
        _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        _connect.Click += async (_, _) => await ConnectAsync();

        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_connect);

        // The table has one column and adds rows as it grows, so the order of these Add calls is
        // the top-to-bottom order on screen.
        root.Controls.Add(instruction);
        root.Controls.Add(label);
        root.Controls.Add(_code);
        root.Controls.Add(_useOtherServer);
        root.Controls.Add(_server);
        root.Controls.Add(_error);
        root.Controls.Add(buttons);

        Controls.Add(root);
        // The form sizes itself to the table, so showing the server field or a wrapped error grows
        // the dialog, and hiding them shrinks it again.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        MinimumSize = new Size(0, 0);

        // Enter runs ConnectAsync from any field. Connect is disabled while a request is in
        // flight, so Enter cannot start a second one.
        AcceptButton = _connect;
        CancelButton = _cancel;
    }

    /// <summary>
    /// Disables the inputs while enrolment runs. On success it stores the device name and closes
    /// with OK. On failure it shows the error and lets the user edit and try again.
    /// </summary>
    private async Task ConnectAsync()
    {
        _error.Text = string.Empty;
        _connect.Enabled = false; _code.Enabled = false;

        try
        {
            var enrollment = new Enrollment();
            // An empty server string is passed when the checkbox is off; the typed code goes
            // through as it stands, with no trimming.
            var settings = await enrollment.EnrollAsync(
                _useOtherServer.Checked ? _server.Text : string.Empty,
                _code.Text,
                _agentVersion,
                new WindowsMachineIdentity(),
                new DpapiCredentialStore());

            DeviceName = settings.DeviceName;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (EnrollmentException e)
        {
            // An EnrollmentException message is shown as it stands. Any other exception gets the
            // "Could not reach the server" prefix, so only those read as connection failures.
            _error.Text = e.Message;
        }
        catch (Exception e)
        {
            _error.Text = "Could not reach the server. " + e.Message;
        }
        finally
        {
            // Also runs after a successful Close(), so the controls are re-enabled on a form that
            // is already closing.
            _connect.Enabled = true; _code.Enabled = true;
        }
    }
}
