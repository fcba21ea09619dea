/*
 * Runs JobRunner against a FakeServer whose handler answers by method and path and a FakePrinter
 * that records each write, then checks what was printed and which result was posted. Each test
 * sets the mutable fields before Build. The handler reads those fields when a request arrives, not
 * when it is built.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Dravodex.Core.Agent;

namespace Dravodex.Tests;

public class JobRunnerTests
{
    private const string Zpl = "^XA^FO30,30^FDHello^FS^XZ";

    private readonly FakePrinter _printer = new();
    private readonly ListLogger _log = new();
    /// <summary>
    /// Number of result posts still to answer with 503. The handler decrements it only on result
    /// requests, so a value of 1 fails the first report and lets the second through.
    /// </summary>
    private int _failResults;
    private HttpStatusCode _jobStatus = HttpStatusCode.OK;
    private string _job = Job("zpl", "zebra", Zpl);

    /// <summary>
    /// Serialises a job as the server returns it. job_id 5 and printer_id 1 are fixed to match the
    /// paths Build answers, and a null expires is written as JSON null.
    /// </summary>
    private static string Job(string language, string key, string payload, int copies = 1, string? expires = null)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["job_id"] = 5, ["printer_id"] = 1, ["printer_key"] = key, ["language"] = language,
            ["copies"] = copies, ["payload"] = payload, ["expires_at"] = expires,
        });

    private (FakeServer Server, JobRunner Runner) Build()
    {
        var server = new FakeServer((method, path, _) =>
        {
            if (method == "GET" && path == "/api/v1/jobs/5") return (_jobStatus, _jobStatus == HttpStatusCode.OK ? _job : """{"error_code":"job_finished"}""");
            if (path == "/api/v1/devices/1/jobs/pending") return (HttpStatusCode.OK, """{"jobs":[{"job_id":5,"printer_id":1,"language":"zpl"}]}""");
            // Post-decrement: with _failResults at 1, the test compares 1 > 0 and fails this
            // report, leaving 0 so the next one succeeds.
            if (path == "/api/v1/jobs/5/result" && _failResults-- > 0) return (HttpStatusCode.ServiceUnavailable, "{}");
            return (HttpStatusCode.OK, "{}");
        });
        return (server, new JobRunner(server.Client(), _printer, _log));
    }

    /// <summary>
    /// Last() takes the most recent report, the one sent after any retries.
    /// </summary>
    private static JsonElement Result(FakeServer server) => JsonDocument.Parse(server.Bodies("POST", "/api/v1/jobs/5/result").Last()).RootElement;

    [Fact]
    public async Task A_job_is_prepared_printed_and_reported()
    {
        _job = Job("zpl", "zebra", Zpl, copies: 2);
        var (server, runner) = Build();

        await runner.RunAsync(5);

        var written = Assert.Single(_printer.Written);
        // Two copies give the payload twice, each followed by a newline, all in one write: 24
        // characters plus a newline, twice, is 50 bytes.
        Assert.Equal(Encoding.UTF8.GetBytes(Zpl + "\n" + Zpl + "\n"), written);
        var result = Result(server);
        Assert.Equal("printed", result.GetProperty("state").GetString());
        Assert.Equal(written.Length, result.GetProperty("bytes_written").GetInt32());
    }

    [Theory]
    [InlineData("zpl", "zebra", Zpl, true, "2020-01-01T00:00:00Z", "job_expired")]
    [InlineData("dymo_raster", "zebra", "x", true, null, "unsupported_language")]
    [InlineData("zpl", "nowhere", Zpl, true, null, "printer_unreachable")]
    [InlineData("zpl", "zebra", Zpl, false, null, "printer_unreachable")]
    [InlineData("zpl", "zebra", "^XA^FDno end", true, null, "payload_invalid")]
    public async Task A_job_that_cannot_print_is_reported_failed_and_nothing_is_written(string language, string key, string payload, bool reachable, string? expires, string code)
    {
        _job = Job(language, key, payload, expires: expires);
        _printer.Reachable = reachable;
        var (server, runner) = Build();

        await runner.RunAsync(5);

        Assert.Empty(_printer.Written);
        var result = Result(server);
        Assert.Equal("failed", result.GetProperty("state").GetString());
        Assert.Equal(code, result.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task A_job_the_server_already_finished_is_left_alone_and_not_fetched_again()
    {
        _jobStatus = HttpStatusCode.Gone;
        var (server, runner) = Build();

        await runner.RunAsync(5);
        await runner.RunAsync(5);

        // The Gone answer on the first run is remembered, so the second run sends no request at
        // all.
        Assert.Single(server.Requests);
        Assert.Empty(_printer.Written);
    }

    [Fact]
    public async Task A_failed_result_report_is_retried_and_the_job_is_not_printed_twice()
    {
        _failResults = 1;
        var (server, runner) = Build();

        await runner.RunAsync(5);
        await runner.RunAsync(5);

        // The second run resends the failed report without printing again.
        Assert.Equal(2, server.Bodies("POST", "/api/v1/jobs/5/result").Count);
        Assert.Single(_printer.Written);
    }

    [Fact]
    public async Task A_job_delivered_twice_at_once_prints_once()
    {
        var (server, runner) = Build();

        // Two direct runs race with a drain of device 1's pending list, which also names job 5;
        // only one of them may print and report.
        await Task.WhenAll(runner.RunAsync(5), runner.RunAsync(5), runner.DrainPendingAsync(1));

        Assert.Single(_printer.Written);
        Assert.Single(server.Bodies("POST", "/api/v1/jobs/5/result"));
    }
}
