using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Dravodex.Core.Protocol;
using Dravodex.Core.Support;

namespace Dravodex.Core.Agent;

/// <summary>Something worth the agent acting on, arriving over the live connection rather than on the next poll.</summary>
public abstract record ReverbEvent
{
    /// <summary>The socket is open and this computer is subscribed to its device channel.</summary>
    public sealed record Connected : ReverbEvent;

    /// <summary>Emitted on every failed or dropped connection, with the count of consecutive failures. Jobs are still
    /// fetched by polling meanwhile (<see cref="ReverbClient.PollFallbackSeconds"/>).</summary>
    public sealed record Disconnected(string Reason, int Attempt) : ReverbEvent;

    /// <summary>A new print job is ready to be fetched.</summary>
    public sealed record JobCreated(int JobId) : ReverbEvent;

    /// <summary>One of this device's jobs was cancelled.</summary>
    public sealed record JobCancelled(int JobId) : ReverbEvent;

    /// <summary>The server asked this computer to re-enumerate its printers.</summary>
    public sealed record PrintersRescanRequested : ReverbEvent;

    /// <summary>The server asked this device to reconnect after the given number of milliseconds (0 when none was
    /// given).</summary>
    public sealed record ReconnectRequested(int AfterMilliseconds) : ReverbEvent;
}

/// <summary>
/// <para>Keeps this computer's live connection to Dravodex's realtime service open and surfaces the events that matter:
/// <c>job.created</c>, <c>job.cancelled</c>, <c>printers.rescan</c> and <c>device.reconnect</c>.</para>
///
/// <para>The handshake is Pusher's (<c>pusher:connection_established</c> carries a <c>socket_id</c>): that
/// <c>socket_id</c> is authorized against the device's private channel, and the channel is subscribed with the
/// returned <c>auth</c>.</para>
/// </summary>
public sealed class ReverbClient : IAsyncDisposable
{
    /// <summary>How often jobs are still checked while the live connection is down, as told to the user.</summary>
    internal static readonly double PollFallbackSeconds = DravodexAgent.PollWhenDisconnected.TotalSeconds;

    /// <summary>The number of consecutive failures after which the connection loop stops reporting them.</summary>
    internal const int QuietAfterAttempt = 5;

    /// <summary>How often the connection is checked; a ping is sent when it has been quiet for longer than this.</summary>
    internal static readonly TimeSpan KeepaliveInterval = TimeSpan.FromSeconds(30);

    /// <summary>No frame at all for this long ⇒ the connection is dead, and it is closed so it can be rebuilt.</summary>
    internal static readonly TimeSpan ActivityTimeout = TimeSpan.FromSeconds(120);

    private readonly ReverbSettings _settings;
    private readonly int _deviceId;
    private readonly DravodexApiClient _api;
    private readonly IAgentLogger _logger;
    /// <summary>
    /// Guards _loop and _cts together, so concurrent Start and StopAsync calls never see one set
    /// without the other.
    /// </summary>
    private readonly Lock _gate = new();

    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Written by the receive loop and read by the keepalive watchdog. It is reset whenever a
    /// socket opens, so idle time counts from that socket.
    /// </summary>
    private DateTimeOffset _lastFrameAt;
    private string? _socketId;
    /// <summary>Set once the channel subscription is confirmed, so a drop after it starts a new outage.</summary>
    private bool _subscribed;
    /// <summary>One send at a time: the watchdog's pings and the receive loop's replies share the socket.</summary>
    private readonly SemaphoreSlim _sending = new(1, 1);

    /// <summary>Fires on the connection's own thread for every receipt. The coordinator marshals.</summary>
    public event Func<ReverbEvent, Task>? OnEvent;

    public ReverbClient(ReverbSettings settings, int deviceId, DravodexApiClient api, IAgentLogger logger)
    {
        _settings = settings;
        _deviceId = deviceId;
        _api = api;
        _logger = logger;
        _lastFrameAt = DateTimeOffset.UtcNow;
    }

    /// <summary>The channel this device subscribes to: <c>private-device.{deviceId}</c>.</summary>
    public string ChannelName => $"private-device.{_deviceId}";

    /// <summary>Open the connection now and keep it open until stopped. Returns immediately; an initial failure is
    /// retried on an exponential backoff rather than thrown. Idempotent — a second call while running is a no-op.</summary>
    public void Start()
    {
        using (_gate.EnterScope())
        {
            // A non-null _loop means the client is running. StopAsync clears it, which is what
            // lets Start run again afterwards.
            if (_loop is not null) return;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _loop = Task.Run(() => ConnectLoopAsync(token), token);
        }
    }

    /// <summary>Cancel the loop, drop the socket, and wait for the loop to end. Safe when never started.</summary>
    public async Task StopAsync()
    {
        Task? loop;
        CancellationTokenSource? cts;
        using (_gate.EnterScope())
        {
            // Both fields are taken and cleared under the lock, so a second concurrent StopAsync
            // finds nothing and returns.
            loop = _loop;
            cts = _cts;
            _loop = null;
            _cts = null;
        }
        if (cts is null) return;

        // Cancel first; the loop only ends on cancellation, so awaiting it before this would never
        // finish.
        await cts.CancelAsync().ConfigureAwait(false);
        if (loop is not null)
        {
            // Task.Run given an already-cancelled token yields a cancelled task, which also
            // surfaces here as OperationCanceledException.
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected while cancelling */ }
        }
        // Disposed only after the loop has ended, because the loop still reads this source's token
        // until then.
        cts.Dispose();
    }

    // MARK: Connection

    /// <summary>
    /// <para>Connect, and when the connection fails or drops, reconnect with a bounded exponential backoff. Every failure
    /// emits <see cref="ReverbEvent.Disconnected"/>; the counter resets only once a connection has been up.</para>
    ///
    /// <para>One notice per outage in the agent's log — the first failure at Error, the next few retries at Debug, and
    /// then a single line that it has stopped reporting them.</para>
    /// </summary>
    private async Task ConnectLoopAsync(CancellationToken ct)
    {
        var attempt = 0; // consecutive failures; reset only after a connection has been up
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ConnectOnceAsync(ct).ConfigureAwait(false);
                // A normal return resets the count. A server close or a dropped connection throws,
                // so it counts as a failure: the first of a new outage when the channel was up.
                attempt = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return; // Stop() — not an outage, and not to be reported as one
            }
            catch (Exception e)
            {
                if (_subscribed) { _subscribed = false; attempt = 0; }
                attempt++;
                var delay = Backoff(attempt);
                // Logging by attempt: 1 at Error, 2 to 5 at Debug, 6 a single quiet-from-here
                // line, and 7 onwards nothing until success.
                if (attempt == 1)
                {
                    _logger.Error($"Can't open a live connection to {_settings.Host}:{_settings.Port}. " +
                        $"Labels will still print — checked every {PollFallbackSeconds} seconds " +
                        "rather than arriving the moment they're sent. Run `dravodex doctor` for what to check.");
                }
                else if (attempt <= QuietAfterAttempt)
                {
                    _logger.Debug($"Live connection retry {attempt} failed ({e.Message}); next in {delay.TotalSeconds:0.0}s");
                }
                else if (attempt == QuietAfterAttempt + 1)
                {
                    _logger.Debug("Live connection still unavailable; retrying quietly from here. The next log entry will be when it succeeds.");
                }
                // Emitted on every failure, including the ones no longer logged.
                await Emit(new ReverbEvent.Disconnected(e.Message, attempt)).ConfigureAwait(false);
                // Cancellable, so stopping doesn't wait out a backoff of up to a minute.
                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>250 ms doubling to a 60 s ceiling, plus up to 0.3 s of jitter so the fleet's reconnects don't move
    /// together.</summary>
    internal static TimeSpan Backoff(int attempt)
    {
        // Attempt 1 gives 0.25 s, 2 gives 0.5 s, 3 gives 1 s and 8 gives 32 s. From 9 on, 64 s is
        // capped to 60 s, so with jitter the longest wait is just under 60.3 s.
        var cap = Math.Min(0.25 * Math.Pow(2, attempt - 1), 60);
        return TimeSpan.FromSeconds(cap + Random.Shared.NextDouble() * 0.3);
    }

    /// <summary>One connection attempt: the WebSocket handshake, then subscribe and service the channel until
    /// it closes.</summary>
    private async Task ConnectOnceAsync(CancellationToken ct)
    {
        // A ClientWebSocket can connect only once, so each attempt builds and disposes its own.
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(SocketUri(), ct).ConfigureAwait(false);
        _logger.Info("Live connection to Dravodex open (" + _settings.Host + ")");
        _lastFrameAt = DateTimeOffset.UtcNow;
        // `ct` is "is the agent shutting down"; the linked token only stops this connection's watchdog.
        using var keepalive = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var watchdog = KeepaliveAsync(socket, keepalive.Token);
        try
        {
            await ReceiveLoopAsync(socket, ct).ConfigureAwait(false);
        }
        finally
        {
            // Stop the watchdog and wait for it before the socket is disposed at the end of this
            // method.
            await keepalive.CancelAsync().ConfigureAwait(false);
            try { await watchdog.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected while cancelling */ }
        }
    }

    /// <summary>Ping a quiet connection, and close it once nothing has arrived for <see cref="ActivityTimeout"/>.</summary>
    private async Task KeepaliveAsync(ClientWebSocket socket, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(KeepaliveInterval, ct).ConfigureAwait(false);
            var idle = DateTimeOffset.UtcNow - _lastFrameAt;
            // The timeout is checked before any ping. With checks every 30 s, a silent connection
            // is closed between 120 s and 150 s after its last frame.
            if (idle > ActivityTimeout)
            {
                _logger.Error($"No word from Dravodex for {idle.TotalSeconds:0}s; reconnecting");
                // The close is sent with CancellationToken.None rather than ct, so cancelling the
                // watchdog doesn't abandon it.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                // A dead network never answers the close, so the socket is aborted as well.
                socket.Abort();
                return; // the receive loop's pending ReceiveAsync ends on the abort
            }
            if (idle > KeepaliveInterval)
            {
                await SendAsync(socket, "{\"event\":\"pusher:ping\",\"data\":{}}", ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Service frames until the socket closes (throwing — a closed socket is a reconnect) or we're cancelled.</summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // One 16 KiB buffer is reused for every receive, and larger messages are assembled from
        // several receives.
        var buffer = new byte[16384];
        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Bytes are decoded once the message is whole, so a character split between two
            // receives stays whole.
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // A close frame is turned into an exception so the connect loop logs it, emits
                    // Disconnected and reconnects.
                    throw new IOException("The server closed the live connection");
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            // Any complete message counts as activity, including pongs, which is what the
            // keepalive pings rely on.
            _lastFrameAt = DateTimeOffset.UtcNow;
            await HandleAsync(socket, Encoding.UTF8.GetString(message.ToArray()), ct).ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(ClientWebSocket socket, string text, CancellationToken ct)
    {
        // Something other than the realtime service answered with its own HTML page.
        if (text.TrimStart().StartsWith('<'))
        {
            throw new IOException($"{_settings.Host}:{_settings.Port} answered with a web page rather than a live " +
                "connection. Something else is probably using that port on the server.");
        }

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(text);
            // Cloned because the document is disposed at the end of the using block, and the root
            // would no longer be readable.
            root = document.RootElement.Clone();
        }
        catch (JsonException) { _logger.Debug("Ignoring unparseable frame"); return; }
        var eventName = root.TryGetProperty("event", out var e) ? e.GetString() : null;

        switch (eventName)
        {
            case "pusher:connection_established":
                await SubscribeAsync(socket, root, ct).ConfigureAwait(false);
                break;

            case "pusher:ping":
                await SendAsync(socket, "{\"event\":\"pusher:pong\",\"data\":{}}", ct).ConfigureAwait(false);
                break;

            case "pusher:error":
                _logger.Error("Dravodex reported: " + (NestedString(root, "message") ?? "an unknown error"));
                break;

            case "pusher_internal:subscription_succeeded":
                _logger.Info("Subscribed to " + ChannelName);
                _subscribed = true;
                // Connected is emitted only once the channel subscription is confirmed, not when
                // the socket opens.
                await Emit(new ReverbEvent.Connected()).ConfigureAwait(false);
                break;

            // A job event without a readable job_id fails this guard and lands in the default
            // branch, where it is only logged.
            case "job.created" when NestedInt(root, "job_id") is { } createdId:
                await Emit(new ReverbEvent.JobCreated(createdId)).ConfigureAwait(false);
                break;

            case "job.cancelled" when NestedInt(root, "job_id") is { } cancelledId:
                await Emit(new ReverbEvent.JobCancelled(cancelledId)).ConfigureAwait(false);
                break;

            case "printers.rescan":
                await Emit(new ReverbEvent.PrintersRescanRequested()).ConfigureAwait(false);
                break;

            case "device.reconnect":
                await Emit(new ReverbEvent.ReconnectRequested(NestedInt(root, "after_ms") ?? 0)).ConfigureAwait(false);
                break;

            case "pusher:pong":
                break; // our keep-alive answered — nothing to do

            default:
                _logger.Debug("Ignoring unrecognised message: " + eventName);
                break;
        }
    }

    private async Task SubscribeAsync(ClientWebSocket socket, JsonElement root, CancellationToken ct)
    {
        // Without a socket id the channel can't be authorized, so the connection is thrown away
        // and retried.
        _socketId = NestedString(root, "socket_id")
            ?? throw new IOException("Reverb did not send a socket id");
        var auth = await _api.AuthorizeChannelAsync(_socketId, ChannelName, ct).ConfigureAwait(false);

        // Serialised rather than concatenated, so the auth value and channel name are escaped as
        // JSON.
        var payload = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["auth"] = auth,
            ["channel"] = ChannelName,
        }, DravodexJsonContext.Default.DictionaryStringString);
        await SendAsync(socket, "{\"event\":\"pusher:subscribe\",\"data\":" + payload + "}", ct).ConfigureAwait(false);
    }

    private async Task SendAsync(ClientWebSocket socket, string json, CancellationToken ct)
    {
        await _sending.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)),
                                   WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally { _sending.Release(); }
    }

    private Uri SocketUri()
    {
        var scheme = _settings.IsSecure ? "wss" : "ws";
        return new Uri($"{scheme}://{_settings.Host}:{_settings.Port}/app/{_settings.Key}" +
                       $"?protocol=7&client=dravodex-agent-windows&version={AgentVersion.Current}");
    }

    /// <summary>
    /// The handler's task is awaited all the way up to the receive loop, so no further frames are
    /// read until it completes.
    /// </summary>
    private Task Emit(ReverbEvent evt) => OnEvent?.Invoke(evt) ?? Task.CompletedTask;

    /// <summary>Read an integer from a frame's <c>data</c> object, given as a number or as a numeric string.
    /// <c>data</c> may arrive as an object or as a string carrying JSON; both are unwrapped.</summary>
    internal static int? NestedInt(JsonElement root, string key)
    {
        if (NestedData(root) is not { } data || !data.TryGetProperty(key, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String when int.TryParse(v.GetString(), out var n) => n,
            JsonValueKind.Number => v.GetInt32(),
            _ => null,
        };
    }

    /// String twin of <see cref="NestedInt"/> — same unwrapping, for string fields (<c>message</c>, <c>socket_id</c>).
    internal static string? NestedString(JsonElement root, string key)
        => NestedData(root) is { } data && data.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static JsonElement? NestedData(JsonElement root)
    {
        // Returns null when data is missing, is neither an object nor a string, or is a string
        // that isn't valid JSON.
        if (!root.TryGetProperty("data", out var data)) return null;
        if (data.ValueKind == JsonValueKind.Object) return data;
        if (data.ValueKind != JsonValueKind.String) return null;
        try
        {
            using var document = JsonDocument.Parse(data.GetString() ?? "{}");
            // Cloned so the element outlives the disposed document.
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
