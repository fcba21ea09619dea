/*
 * Drives the agent end to end against in-memory fakes for the server, printer, printer list and
 * log. Each test starts RunAsync, polls with Wait.Until for the traffic or status it expects, then
 * cancels and awaits the run, so counts are asserted only after the agent has stopped. The first
 * two tests get jobs by polling, and the third serves the live channel itself on a local socket.
 */
using System.Net;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;

namespace Dravodex.Tests;

public class AgentTests
{
    /// <summary>
    /// Printer source that always reports one ZPL printer under the key "zebra", the only key the
    /// fake printer resolves.
    /// </summary>
    private sealed class OnePrinter : IPrinterSource
    {
        public IReadOnlyList<ReportedPrinter> Enumerate() =>
            [new ReportedPrinter { Key = "zebra", Name = "Zebra GK420d", Language = PrinterLanguage.Zpl, Status = "online" }];
    }

    private static readonly AgentSettings Settings = new()
    {
        DeviceId = 3,
        DeviceName = "Front desk",
        ServerUrl = "https://dravodex.test/",
        // Nothing listens here, so the live connection keeps failing and jobs arrive by polling.
        Reverb = new ReverbSettings { Key = "k", Host = "127.0.0.1", Port = 1, Scheme = "http" },
    };

    /// <summary>
    /// Builds an agent whose heartbeat and pending-jobs routes both answer with the given status,
    /// so Unauthorized rejects the credential on either call. With OK, the heartbeat offers 1.1.0
    /// as an optional update and the pending list holds job 5, which names the zebra printer. Other
    /// paths get OK with an empty object.
    /// </summary>
    private static (DravodexAgent Agent, FakeServer Server, FakePrinter Printer, ListLogger Log) Build(HttpStatusCode heartbeat)
    {
        var server = new FakeServer((method, path, _) => path switch
        {
            "/api/v1/devices/3/heartbeat" => (heartbeat, """{"update":{"version":"1.1.0","required":false,"download_url":"https://dravodex.test/agent.msi"}}"""),
            "/api/v1/devices/3/jobs/pending" => (heartbeat, """{"jobs":[{"job_id":5,"printer_id":1,"language":"zpl"}]}"""),
            "/api/v1/jobs/5" => (HttpStatusCode.OK, """{"job_id":5,"printer_id":1,"printer_key":"zebra","language":"zpl","payload":"^XA^FDx^FS^XZ"}"""),
            _ => (HttpStatusCode.OK, "{}"),
        });
        var printer = new FakePrinter();
        var log = new ListLogger();
        var api = server.Client();
        return (new DravodexAgent(Settings, api, new JobRunner(api, printer, log), new OnePrinter(), log), server, printer, log);
    }

    [Fact]
    public async Task The_agent_reports_printers_runs_pending_jobs_and_notes_an_update()
    {
        var (agent, server, printer, _) = Build(HttpStatusCode.OK);
        using var stop = new CancellationTokenSource();

        var run = agent.RunAsync(stop.Token);
        // Waits for both the noted update and exactly one result post for job 5, because
        // cancelling earlier could stop the agent before the job finished.
        await Wait.Until(() => agent.AvailableUpdate is not null && server.Bodies("POST", "/api/v1/jobs/5/result").Count == 1);
        stop.Cancel();
        await run;

        Assert.Contains("\"key\":\"zebra\"", Assert.Single(server.Bodies("PUT", "/api/v1/devices/3/printers")));
        Assert.Single(printer.Written);
        Assert.Equal("1.1.0", agent.AvailableUpdate!.Version);
        Assert.Equal(AgentStatus.Stopped, agent.Status);
    }

    [Fact]
    public async Task A_removed_credential_stops_the_heartbeat_and_says_so()
    {
        var (agent, server, printer, log) = Build(HttpStatusCode.Unauthorized);
        var statuses = new List<AgentStatus>();
        agent.OnStatusChanged += s => { lock (statuses) statuses.Add(s); };
        using var stop = new CancellationTokenSource();

        var run = agent.RunAsync(stop.Token);
        await Wait.Until(() => { lock (statuses) return statuses.Contains(AgentStatus.CredentialRejected); });
        await Wait.Until(() => { lock (log.Lines) return log.Lines.Any(l => l.Contains("access was removed")); });
        stop.Cancel();
        await run;

        // The agent sends one heartbeat in all, none after the 401. Since the pending list also
        // answered 401, nothing was printed.
        Assert.Single(server.Bodies("POST", "/api/v1/devices/3/heartbeat"));
        Assert.Empty(printer.Written);
    }

    [Fact]
    public async Task The_live_channel_subscribes_then_prints_created_jobs_rescans_printers_and_logs_cancellations()
    {
        using var endpoint = new PusherEndpoint();
        // The pending list is empty, so the only job the agent can print is the one the live
        // channel announces.
        var server = new FakeServer((method, path, _) => path switch
        {
            "/api/broadcasting/auth" => (HttpStatusCode.OK, """{"auth":"k:signature"}"""),
            "/api/v1/devices/3/jobs/pending" => (HttpStatusCode.OK, """{"jobs":[]}"""),
            "/api/v1/jobs/6" => (HttpStatusCode.OK, """{"job_id":6,"printer_id":1,"printer_key":"zebra","language":"zpl","payload":"^XA^FDx^FS^XZ"}"""),
            _ => (HttpStatusCode.OK, "{}"),
        });
        var printer = new FakePrinter();
        var log = new ListLogger();
        var api = server.Client();
        // A copy of the shared settings with only the live port changed, so the agent connects to
        // the local endpoint instead of port 1.
        var live = Settings with { Reverb = Settings.Reverb with { Port = endpoint.Port } };
        var agent = new DravodexAgent(live, api, new JobRunner(api, printer, log), new OnePrinter(), log);
        using var stop = new CancellationTokenSource();
        var run = agent.RunAsync(stop.Token);
        const string established = """{"event":"pusher:connection_established","data":"{\"socket_id\":\"12.34\",\"activity_timeout\":30}"}""";
        const string subscribed = """{"event":"pusher_internal:subscription_succeeded","channel":"private-device.3","data":"{}"}""";

        // The agent dials the endpoint itself, and the test answers its handshake and then sends
        // the socket id the agent must get signed.
        await endpoint.AcceptAsync();
        await endpoint.SendAsync(established);
        // The subscribe request carries the auth value from the broadcasting route and a private
        // channel named after device 3.
        Assert.Equal("""{"event":"pusher:subscribe","data":{"auth":"k:signature","channel":"private-device.3"}}""", await endpoint.ReceiveAsync());
        Assert.Contains("\"socket_id\":\"12.34\"", Assert.Single(server.Bodies("POST", "/api/broadcasting/auth")));

        await endpoint.SendAsync(subscribed);
        await Wait.Until(() => agent.Status == AgentStatus.Connected && server.Bodies("PUT", "/api/v1/devices/3/printers").Count == 1);
        await endpoint.SendAsync("""{"event":"job.created","channel":"private-device.3","data":"{\"job_id\":6}"}""");
        await endpoint.SendAsync("""{"event":"printers.rescan","channel":"private-device.3","data":"{}"}""");
        await endpoint.SendAsync("""{"event":"job.cancelled","channel":"private-device.3","data":"{\"job_id\":7}"}""");
        // Waits for the line logged for the cancelled job 7, which the server never offered.
        await Wait.Until(() => { lock (log.Lines) return log.Lines.Contains("Job 7 was cancelled"); });

        // Two drops, each after the channel was up again: each is a new outage, reported as one.
        for (var outage = 0; outage < 2; outage++)
        {
            endpoint.Drop();
            await endpoint.AcceptAsync();
            await endpoint.SendAsync(established);
            // Reads the agent's fresh subscribe request, which was already checked on the first
            // connection, before confirming the subscription.
            await endpoint.ReceiveAsync();
            await endpoint.SendAsync(subscribed);
            await Wait.Until(() => agent.Status == AgentStatus.Connected);
        }
        stop.Cancel();
        await run;

        Assert.Single(printer.Written);
        Assert.Single(server.Bodies("POST", "/api/v1/jobs/6/result"));
        // The test expects two printer reports: the first after connecting and one for the rescan
        // event, so the reconnects add none.
        Assert.Equal(2, server.Bodies("PUT", "/api/v1/devices/3/printers").Count);
        lock (log.Lines) Assert.Equal(2, log.Lines.Count(l => l.StartsWith("Can't open a live connection")));
    }
}
