using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dravodex.Core.Agent;
using Dravodex.Core.Support;
using Dravodex.Core.Transport;

namespace Dravodex.Tests;

/// <summary>Answers requests as the server would, through a route function, and records them.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Maps method, path and body to the status and JSON body to answer with. Only the path part of
    /// the URI reaches it, so query strings never affect routing.
    /// </summary>
    private readonly Func<string, string, string, (HttpStatusCode, string)> _route;
    public readonly List<(string Method, string Path, string Body)> Requests = new();

    public FakeServer(Func<string, string, string, (HttpStatusCode, string)> route) => _route = route;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync();
        var method = request.Method.Method;
        var path = request.RequestUri!.AbsolutePath;
        // A request is recorded before routing, so it counts even when its answer is a failure
        // status.
        lock (Requests) Requests.Add((method, path, body));
        var (status, answer) = _route(method, path, body);
        return new HttpResponseMessage(status) { Content = new StringContent(answer, Encoding.UTF8, "application/json") };
    }

    public List<string> Bodies(string method, string path)
    {
        // Returns a copy, so callers can count it while the agent keeps adding requests.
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

    /// <summary>
    /// Any key other than "zebra" resolves to null, despite the non-nullable return type.
    /// </summary>
    public IPrinterTransport Resolve(string printerKey, int copies = 1) => printerKey == "zebra" ? this : null!;

    public Task<bool> ProbeAsync(CancellationToken ct = default) => Task.FromResult(Reachable);

    public Task<int> WriteAsync(byte[] data, string jobTitle, CancellationToken ct = default)
    {
        Written.Add(data);
        return Task.FromResult(data.Length);
    }
}

/// <summary>The realtime service's end of one live connection: a WebSocket written out over a TcpListener, as Mono's
/// HttpListener accepts no WebSockets. Frames shorter than 126 bytes only.</summary>
internal sealed class PusherEndpoint : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private NetworkStream _stream = null!;

    public PusherEndpoint() => _listener.Start();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose()
    {
        _stream?.Dispose();
        _listener.Stop();
    }

    public async Task AcceptAsync()
    {
        // Each accept replaces the stream, so after Drop the same endpoint serves the agent's
        // reconnection.
        _stream = (await _listener.AcceptTcpClientAsync()).GetStream();
        var request = "";
        while (!request.EndsWith("\r\n\r\n")) request += (char)_stream.ReadByte();
        // The request header is read byte by byte up to its blank line. The accept value is the
        // base64 SHA-1 of the client's key plus the fixed GUID the WebSocket handshake defines.
        var key = Regex.Match(request, @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
        using var sha1 = SHA1.Create();
        var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        await _stream.WriteAsync(answer, 0, answer.Length);
    }

    /// <summary>Drops the connection without a close frame, as a network outage does.</summary>
    public void Drop() => _stream.Dispose();

    /// <summary>One unmasked text frame, as a server sends them.</summary>
    public Task SendAsync(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // 0x81 marks a final text frame, and the second byte is the length with the mask bit
        // clear.
        byte[] frame = [0x81, (byte)payload.Length, .. payload];
        return _stream.WriteAsync(frame, 0, frame.Length);
    }

    /// <summary>One masked frame from the client, unmasked.</summary>
    public async Task<string> ReceiveAsync()
    {
        _stream.ReadByte();
        // The first byte (final flag and opcode) is skipped. The low seven bits of the next byte
        // give the payload length, and four mask bytes precede the payload, so a 30-byte message
        // fills a 34-byte buffer.
        var frame = new byte[4 + (_stream.ReadByte() & 0x7F)];
        for (var read = 0; read < frame.Length;) read += await _stream.ReadAsync(frame, read, frame.Length - read);
        // Payload byte i is XORed with mask byte i modulo 4.
        return Encoding.UTF8.GetString(frame.Skip(4).Select((b, i) => (byte)(b ^ frame[i % 4])).ToArray());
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
    /// <summary>
    /// Polls every 50 ms and throws TimeoutException once the deadline (20 seconds by default) has
    /// passed with the condition still false. A condition that is already true returns without
    /// waiting.
    /// </summary>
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
