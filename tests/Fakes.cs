using System.Net;
using System.Text;
using Dravodex.Core.Agent;
using Dravodex.Core.Support;
using Dravodex.Core.Transport;

namespace Dravodex.Tests;

/// <summary>Answers requests as the server would, through a route function, and records them.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    private readonly Func<string, string, string, (HttpStatusCode, string)> _route;
    public readonly List<(string Method, string Path, string Body)> Requests = new();

    public FakeServer(Func<string, string, string, (HttpStatusCode, string)> route) => _route = route;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync();
        var method = request.Method.Method;
        var path = request.RequestUri!.AbsolutePath;
        lock (Requests) Requests.Add((method, path, body));
        var (status, answer) = _route(method, path, body);
        return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
    }

    public List<string> Bodies(string method, string path)
    {
        lock (Requests) return Requests.Where(r => r.Method == method && r.Path == path).Select(r => r.Body).ToList();
    }

    public DravodexApiClient Client()
    {
        var client = new DravodexApiClient(new DravodexApiClient.Configuration { BaseUrl = new Uri("https://dravodex.test/"), AgentVersion = "1.0.0" }, this);
        client.UseToken("token-1");
        return client;
    }
}

/// <summary>One printer, under the key "zebra", that records what it is sent.</summary>
internal sealed class FakePrinter : IPrinterTransport, ITransportResolver
{
    public bool Reachable = true;
    public readonly List<byte[]> Written = new();

    public IPrinterTransport Resolve(string printerKey, int copies = 1) => printerKey == "zebra" ? this : null!;

    public Task<bool> ProbeAsync(CancellationToken ct = default) => Task.FromResult(Reachable);

    public Task<int> WriteAsync(byte[] data, string jobTitle, CancellationToken ct = default)
    {
        Written.Add(data);
        return Task.FromResult(data.Length);
    }
}

internal sealed class ListLogger : IAgentLogger
{
    public readonly List<string> Lines = new();
    public void Debug(string message) { lock (Lines) Lines.Add(message); }
    public void Info(string message) { lock (Lines) Lines.Add(message); }
    public void Error(string message) { lock (Lines) Lines.Add(message); }
}

internal static class Wait
{
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time");
            await Task.Delay(50);
        }
    }
}
