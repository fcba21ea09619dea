/*
 * Exercises the agent's Windows layer against a temporary folder and environment variables set up
 * for each test: the credential store, the host talking to a local HttpListener, the printer
 * source and transport reading a printer list and spool folder, the tray's windows, and the
 * updater handing a download to msiexec found on PATH. Several tests save a token and settings
 * first, because AgentHost.TryPrepare returns false without them.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;
using Dravodex.Tray;
using Dravodex.Windows.Platform;

namespace Dravodex.Tests;

/// <summary>The tray's Windows layer and its configuration window, with the print spooler's and Windows Installer's stand-ins.</summary>
public class PlatformTests
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder name.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "dravodex-tests-" + Guid.NewGuid().ToString("N"));
    private string Spool => Path.Combine(_home, "spool");

    public PlatformTests()
    {
        // The store keeps its files under the user's local application data; here, a fresh folder.
        Directory.CreateDirectory(Spool);
        // Holds one printer per line in three '|'-separated fields, the last being a state. The
        // enumeration test shows ready becoming online with no message, while paper_out, offline
        // and paused become offline with a message.
        File.WriteAllText(Path.Combine(_home, "printers.txt"),
            "Zebra GK420d|ZDesigner GK420d|ready\nTSC TE200|TSC TE200|paper_out\nOffice|HP LaserJet PCL 6|offline\nDYMO LabelWriter 450|DYMO LabelWriter 450|ready\nKitchen|Generic / Text Only|paused\n");
        // On Unix, .NET resolves local application data from XDG_DATA_HOME, so the store's files
        // land under _home. The other two variables give the printer list and the spool folder
        // that the spooler layer reads.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        Environment.SetEnvironmentVariable("WINSPOOL_PRINTERS", Path.Combine(_home, "printers.txt"));
        Environment.SetEnvironmentVariable("WINSPOOL_SPOOL", Spool);
    }

    private static AgentSettings Enrolled(string serverUrl) => new()
    {
        DeviceId = 4, DeviceName = "Back office", ServerUrl = serverUrl,
        Reverb = new ReverbSettings { Key = "k", Host = "127.0.0.1", Port = 1, Scheme = "http" },
    };

    private static (HttpListener Server, string Url) Listen()
    {
        // Binding to port 0 lets the OS choose a free loopback port. The probe is then stopped so
        // HttpListener can take that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        return (server, url);
    }

    /// <summary>
    /// Flattens the control tree depth first, each child before its own descendants, so a search
    /// finds controls nested at any depth.
    /// </summary>
    private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    private static void Answer(HttpListenerContext context, int status, string body)
    {
        context.Response.StatusCode = status;
        context.Response.Close(Encoding.UTF8.GetBytes(body), false);
    }

    [Fact]
    public void The_credential_and_settings_are_stored_read_back_and_deleted()
    {
        var store = new DpapiCredentialStore();
        var settings = Enrolled("https://dravodex.test/");
        Assert.Null(store.ReadToken());
        Assert.Null(store.ReadSettings());

        store.SaveToken("secret-token");
        store.SaveSettings(settings);

        // The saved file must not contain the plain token. Fresh store instances still read back
        // the token and equal settings, so both come from what was written to disk.
        Assert.DoesNotContain("secret-token", File.ReadAllText(Path.Combine(DpapiCredentialStore.Folder, "token.bin")));
        Assert.Equal("secret-token", new DpapiCredentialStore().ReadToken());
        Assert.Equal(settings, new DpapiCredentialStore().ReadSettings());

        store.DeleteToken();
        store.DeleteSettings();
        Assert.Null(store.ReadToken());
        Assert.Null(store.ReadSettings());
    }

    [Fact]
    public async Task The_host_prepares_nothing_until_set_up_then_reports_printers_and_prints_through_the_spooler()
    {
        // With nothing saved in the fresh folder, the host has no credential and will not prepare.
        using (var bare = new AgentHost(new ListLogger(), AgentVersion.Current))
            Assert.False(bare.TryPrepare());

        var (server, url) = Listen();
        using var _ = server;
        new DpapiCredentialStore().SaveToken("host-token");
        new DpapiCredentialStore().SaveSettings(Enrolled(url));
        using var host = new AgentHost(new ListLogger(), AgentVersion.Current);
        Assert.True(host.TryPrepare());
        using var stop = new CancellationTokenSource();
        var run = host.RunAsync(stop.Token);

        string printers = "", result = "";
        // Serves the host's requests one at a time until the job result arrives. Every request
        // must carry the saved token as a bearer header, and unknown paths get an empty JSON
        // object.
        while (result.Length == 0)
        {
            var context = await server.GetContextAsync();
            Assert.Equal("Bearer host-token", context.Request.Headers["Authorization"]);
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            switch (context.Request.Url!.AbsolutePath)
            {
                case "/api/v1/devices/4/printers": printers = body; Answer(context, 204, ""); break;
                case "/api/v1/devices/4/jobs/pending": Answer(context, 200, """{"jobs":[{"job_id":7,"printer_id":1,"language":"zpl"}]}"""); break;
                case "/api/v1/jobs/7": Answer(context, 200, """{"job_id":7,"printer_id":1,"printer_key":"Zebra GK420d","language":"zpl","copies":2,"payload":"^XA^FDhi^FS^XZ"}"""); break;
                case "/api/v1/jobs/7/result": result = body; Answer(context, 204, ""); break;
                default: Answer(context, 200, "{}"); break;
            }
        }
        // Cancelling ends RunAsync, so awaiting it means the assertions run only after the host
        // has stopped.
        stop.Cancel();
        await run;

        Assert.Contains("\"key\":\"Zebra GK420d\"", printers);
        // Two copies of the 14-character payload, each followed by a newline, make 30 bytes; the
        // spool log and the reported bytes_written both show that count.
        Assert.Equal("^XA^FDhi^FS^XZ\n^XA^FDhi^FS^XZ\n", File.ReadAllText(Path.Combine(Spool, "Zebra GK420d.prn")));
        Assert.Equal("Zebra GK420d\tDravodex job 7\tRAW\t30 bytes\n", File.ReadAllText(Path.Combine(Spool, "spool.log")));
        Assert.Contains("\"bytes_written\":30", result);
    }

    [Fact]
    public void The_spooler_printers_are_reported_with_their_language_and_readiness()
    {
        var printers = new WindowsPrinterSource().Enumerate();

        Assert.Equal(
            [
                ("Zebra GK420d", PrinterLanguage.Zpl, "online", null),
                ("TSC TE200", PrinterLanguage.Tspl2, "offline", "Out of paper"),
                ("Office", PrinterLanguage.Pdf, "offline", "Offline"),
                ("DYMO LabelWriter 450", PrinterLanguage.DymoRaster, "online", null),
                ("Kitchen", PrinterLanguage.Unknown, "offline", "Paused"),
            ],
            printers.Select(p => (p.Key, p.Language, p.Status, p.StatusMessage)));
    }

    [Fact]
    public void The_configuration_window_lists_the_spooler_printers_with_their_type_and_readiness()
    {
        new DpapiCredentialStore().SaveToken("window-token");
        new DpapiCredentialStore().SaveSettings(Enrolled("https://dravodex.test/"));
        using var host = new AgentHost(new ListLogger(), AgentVersion.Current);
        Assert.True(host.TryPrepare());

        using var window = new ConfigurationWindow(host, new RecordingAgentLogger(200), () => AgentStatus.Connected, () => { });
        var list = All(window).OfType<ListView>().Single();

        // Each row joins name, type, readiness and status message. Online maps to Ready, and a
        // printer with no message has an empty last cell.
        Assert.Equal(
            [
                "Zebra GK420d|Zebra (ZPL)|Ready|",
                "TSC TE200|TSC / Xprinter|Not ready|Out of paper",
                "Office|Document|Not ready|Offline",
                "DYMO LabelWriter 450|Dymo|Ready|",
                "Kitchen|Not identified|Not ready|Paused",
            ],
            list.Items.Cast<ListViewItem>().Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
    }

    [Fact]
    public void Setting_up_from_the_tray_menu_with_the_configuration_window_open_shows_the_new_connection()
    {
        using var tray = new TrayApplication();
        // ShowConfiguration and ShowSetup are non-public parameterless instance methods, so they
        // are invoked by reflection.
        void Call(string name) => typeof(TrayApplication).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tray, null);
        Call("ShowConfiguration");
        var unconfigured = Application.OpenForms.OfType<ConfigurationWindow>().Single();

        // The setup dialog ends as an enrolment does: this computer's credential and settings saved, then OK.
        using var enrol = new System.Windows.Forms.Timer { Interval = 100 };
        enrol.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<SetupWindow>().SingleOrDefault() is not { } setup) return;
            enrol.Stop();
            new DpapiCredentialStore().SaveToken("tray-token");
            new DpapiCredentialStore().SaveSettings(Enrolled("https://dravodex.test/"));
            setup.DialogResult = DialogResult.OK;
        };
        enrol.Start();
        Call("ShowSetup");

        var shown = Application.OpenForms.OfType<ConfigurationWindow>().Single();
        // The window open before setup must be replaced: the old one is disposed, and the one
        // shown has the enrolled device name in a text box.
        Assert.True(unconfigured.IsDisposed);
        Assert.Contains(All(shown).OfType<TextBox>(), box => box.Text == "Back office");
        shown.Close();
    }

    [Fact]
    public async Task The_transport_resolves_only_spooler_printers_and_reports_a_failed_write()
    {
        var resolver = new SpoolerTransportResolver(new WindowsPrinterSource());
        // Only printers in the spooler's list resolve; an unknown name yields null.
        Assert.Null(resolver.Resolve("Nowhere"));
        var transport = resolver.Resolve("Zebra GK420d");
        Assert.True(await transport.ProbeAsync());

        // Pointing the spool folder at a path that does not exist makes the write fail. The
        // failure surfaces as JobFailedException carrying the PrinterError code.
        Environment.SetEnvironmentVariable("WINSPOOL_SPOOL", Path.Combine(_home, "missing"));
        var error = await Assert.ThrowsAsync<JobFailedException>(() => transport.WriteAsync([1, 2, 3], "Dravodex job 1"));
        Assert.Equal(JobErrorCode.PrinterError, error.Error.Code);
    }

    [Fact]
    public async Task An_update_is_downloaded_and_handed_to_windows_installer_and_a_missing_one_fails()
    {
        // Climbs from the test binaries' folder until one holds stubs/bin, then puts that folder
        // first on PATH. The msiexec the updater starts is then the one there, which writes to
        // MSIEXEC_LOG.
        var stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "bin"))) stubs = Path.GetDirectoryName(stubs)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("MSIEXEC_LOG", Path.Combine(_home, "msiexec.log"));
        var (server, url) = Listen();
        using var _ = server;
        // Answers exactly the two downloads the test makes: the versioned installer path gets 200
        // with a 15-byte body, and anything else gets 404.
        var serving = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var context = await server.GetContextAsync();
                Answer(context, context.Request.Url!.AbsolutePath == "/agent-1.1.0.msi" ? 200 : 404, "installer bytes");
            }
        });
        var updater = new AgentUpdater(new ListLogger());

        Assert.Equal(AgentUpdater.Outcome.Completed, await updater.InstallAsync(new AgentUpdate { Version = "1.1.0", DownloadUrl = url + "agent-1.1.0.msi" }));
        Assert.Equal(AgentUpdater.Outcome.Failed, await updater.InstallAsync(new AgentUpdate { Version = "1.2.0", DownloadUrl = url + "gone.msi" }));
        await serving;

        // The log has a single line, so the 404 download never reached the installer. The 15 bytes
        // is the length of the served body, saved under a name built from the version.
        Assert.Contains("Dravodex-1.1.0.msi (15 bytes", Assert.Single(File.ReadAllLines(Path.Combine(_home, "msiexec.log"))));
    }
}
