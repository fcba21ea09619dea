// Stand-in for the Dravodex server, which commands the agents; no real one can be had on these
// machines. It answers the agent's API over HTTPS on localhost (with a self-signed certificate it
// makes and writes out), speaks the Pusher protocol over a WebSocket on 127.0.0.1 for the live
// channel, and offers plain HTTP controls under /stub/ for whoever tries the agent:
//
//   POST /stub/codes                          issue a setup code
//   POST /stub/jobs                           queue a job and announce it: {printer_key, language,
//                                             payload | payload_base64, copies?, expires_at?, device_id?}
//   POST /stub/jobs/{id}/cancel               cancel a job
//   POST /stub/devices/{id}/revoke            remove a device's access
//   POST /stub/devices/{id}/rescan            ask a device to report its printers again
//   POST /stub/devices/{id}/reconnect?after_ms=N
//   POST /stub/update {version, required?, notes_url?}   offer an update ({} withdraws it)
//   POST /stub/minimum-version {version}      answer older agents with 426 ({} clears it)
//   POST /stub/live/down, /stub/live/up       drop the live connections and refuse new ones, or allow them
//   GET  /stub/state                          devices, the printers they reported, jobs and results
//
// Its state is kept in $DRAVODEX_STUB_HOME (default ~/.dravodex-stub), so it survives a restart.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var home = Environment.GetEnvironmentVariable("DRAVODEX_STUB_HOME")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dravodex-stub");
Directory.CreateDirectory(home);
var httpsPort = int.Parse(Environment.GetEnvironmentVariable("DRAVODEX_STUB_HTTPS_PORT") ?? "8443");
var livePort = int.Parse(Environment.GetEnvironmentVariable("DRAVODEX_STUB_HTTP_PORT") ?? "8080");
const string AppKey = "dravodex-stub";

var state = Store.Load(Path.Combine(home, "state.json"));
var sockets = new ConcurrentDictionary<string, LiveSocket>();
var liveDown = false;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    var certificate = Certificate(home);
    kestrel.ListenLocalhost(httpsPort, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.Loopback, livePort);
});
var app = builder.Build();
app.UseWebSockets();

// Every API call is refused with 426 while the agent is older than the minimum version.
app.Use(async (context, next) =>
{
    var agent = context.Request.Headers["X-Dravodex-Agent-Version"].ToString();
    if (context.Request.Path.StartsWithSegments("/api") && state.Data.MinimumVersion is { } minimum
        && (!Version.TryParse(agent, out var version) || version < Version.Parse(minimum)))
    {
        await Reply(context, 426, new JsonObject { ["minimum_version"] = minimum });
        return;
    }
    await next();
});

// MARK: - The agent's API

app.MapPost("/api/v1/devices/enroll", async context =>
{
    var body = await Body(context);
    var code = (string?)body["enrollment_code"];
    Device device;
    lock (state)
    {
        if (code is null || !state.Data.Codes.Remove(code))
        {
            device = null!;
        }
        else
        {
            device = new Device
            {
                Id = state.Data.NextDeviceId++,
                Name = (string?)body["hostname"] ?? "Shop computer",
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                MachineId = (string?)body["machine_id"],
                OsVersion = (string?)body["os_version"],
                AgentVersion = (string?)body["agent_version"],
            };
            state.Data.Devices.Add(device);
            Save();
        }
    }
    if (device is null)
    {
        await Reply(context, 422, new JsonObject { ["message"] = "The enrollment code is invalid, expired or already used." });
        return;
    }
    Console.WriteLine($"Enrolled device {device.Id} ({device.Name}) with code {code}");
    await Reply(context, 200, new JsonObject
    {
        ["token"] = device.Token,
        ["device_id"] = device.Id,
        ["name"] = device.Name,
        ["reverb"] = new JsonObject { ["key"] = AppKey, ["host"] = "127.0.0.1", ["port"] = livePort, ["scheme"] = "http" },
    });
});

app.MapPost("/api/v1/devices/{id:int}/heartbeat", async (HttpContext context, int id) =>
{
    if (await DeviceFor(context, id) is not { } device) return;
    lock (state)
    {
        device.Heartbeats++;
        device.LastHeartbeat = DateTimeOffset.UtcNow;
        Save();
    }
    var update = state.Data.Update;
    await Reply(context, 200, new JsonObject { ["update"] = update is null ? null : JsonSerializer.SerializeToNode(update, Store.Json) });
});

app.MapPut("/api/v1/devices/{id:int}/printers", async (HttpContext context, int id) =>
{
    if (await DeviceFor(context, id) is not { } device) return;
    var body = await Body(context);
    lock (state)
    {
        device.Printers = body["printers"]?.AsArray() ?? new JsonArray();
        device.PrinterReports++;
        Save();
    }
    Console.WriteLine($"Device {id} reported {device.Printers.Count} printer(s)");
    context.Response.StatusCode = 204;
});

app.MapGet("/api/v1/devices/{id:int}/jobs/pending", async (HttpContext context, int id) =>
{
    if (await DeviceFor(context, id) is null) return;
    JsonArray jobs;
    lock (state)
        jobs = new JsonArray(state.Data.Jobs.Where(j => j.DeviceId == id && j.State == "queued")
            .Select(j => (JsonNode)new JsonObject { ["job_id"] = j.Id, ["printer_id"] = j.PrinterId, ["language"] = j.Language }).ToArray());
    await Reply(context, 200, new JsonObject { ["jobs"] = jobs });
});

app.MapGet("/api/v1/jobs/{id:int}", async (HttpContext context, int id) =>
{
    if (await JobFor(context, id) is not { } job) return;
    if (job.State != "queued")
    {
        await Reply(context, 410, new JsonObject { ["error_code"] = "job_" + job.State });
        return;
    }
    var payload = new JsonObject
    {
        ["job_id"] = job.Id,
        ["printer_id"] = job.PrinterId,
        ["printer_key"] = job.PrinterKey,
        ["language"] = job.Language,
        ["encoding"] = job.Encoding,
        ["payload"] = job.Payload,
        ["expires_at"] = job.ExpiresAt,
    };
    if (job.Copies is { } copies) payload["copies"] = copies;
    await Reply(context, 200, payload);
});

app.MapPost("/api/v1/jobs/{id:int}/result", async (HttpContext context, int id) =>
{
    if (await JobFor(context, id) is not { } job) return;
    var result = await Body(context);
    lock (state)
    {
        job.State = (string?)result["state"] ?? "failed";
        job.Result = result;
        Save();
    }
    Console.WriteLine($"Job {id}: {result.ToJsonString()}");
    context.Response.StatusCode = 204;
});

// Signs socket_id:channel for the device's own channel only.
app.MapPost("/api/broadcasting/auth", async context =>
{
    if (await DeviceFor(context, null) is not { } device) return;
    var body = await Body(context);
    var channel = (string?)body["channel_name"];
    if (channel != $"private-device.{device.Id}")
    {
        await Reply(context, 403, new JsonObject { ["message"] = "Not this device's channel." });
        return;
    }
    await Reply(context, 200, new JsonObject { ["auth"] = Signature((string?)body["socket_id"] ?? "", channel) });
});

app.MapGet("/downloads/{file}", (string file) =>
    File.Exists(Path.Combine(home, "downloads", Path.GetFileName(file)))
        ? Results.File(Path.Combine(home, "downloads", Path.GetFileName(file)), "application/octet-stream")
        : Results.NotFound());

// MARK: - The live channel (Pusher protocol)

app.Map("/app/{key}", async (HttpContext context, string key) =>
{
    if (!context.WebSockets.IsWebSocketRequest || key != AppKey)
    {
        context.Response.StatusCode = 400;
        return;
    }
    if (liveDown)
    {
        context.Response.StatusCode = 503;
        return;
    }
    var socket = new LiveSocket(await context.WebSockets.AcceptWebSocketAsync(), $"{Random.Shared.Next(1000, 9999)}.{Random.Shared.Next(1000000, 9999999)}");
    sockets[socket.Id] = socket;
    try
    {
        await socket.SendAsync("pusher:connection_established", null, new JsonObject { ["socket_id"] = socket.Id, ["activity_timeout"] = 30 });
        while (await socket.ReceiveAsync() is { } text)
        {
            var message = JsonNode.Parse(text)!.AsObject();
            var data = message["data"] is JsonValue value ? JsonNode.Parse((string)value!) : message["data"];
            switch ((string?)message["event"])
            {
                case "pusher:ping":
                    await socket.SendAsync("pusher:pong", null, new JsonObject());
                    break;
                case "pusher:subscribe":
                    var channel = (string?)data?["channel"] ?? "";
                    if ((string?)data?["auth"] == Signature(socket.Id, channel))
                    {
                        socket.Channel = channel;
                        Console.WriteLine($"Socket {socket.Id} subscribed to {channel}");
                        await socket.SendAsync("pusher_internal:subscription_succeeded", channel, new JsonObject());
                    }
                    else
                    {
                        await socket.SendAsync("pusher:error", null, new JsonObject { ["message"] = "Invalid signature", ["code"] = 4009 });
                    }
                    break;
            }
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally
    {
        sockets.TryRemove(socket.Id, out _);
    }
});

// MARK: - Controls for whoever tries the agent

app.MapPost("/stub/codes", () =>
{
    const string alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    var body = new string(Enumerable.Range(0, 8).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    var code = $"PRNT-{body[..4]}-{body[4..]}";
    lock (state)
    {
        state.Data.Codes.Add(code);
        Save();
    }
    return Results.Json(new JsonObject { ["code"] = code });
});

app.MapPost("/stub/jobs", async context =>
{
    var body = await Body(context);
    var key = (string?)body["printer_key"] ?? "";
    Job job;
    lock (state)
    {
        var device = state.Data.Devices.FirstOrDefault(d => d.Id == (int?)body["device_id"])
            ?? state.Data.Devices.LastOrDefault(d => !d.Revoked && d.Printers.Any(p => (string?)p?["key"] == key))
            ?? state.Data.Devices.LastOrDefault(d => !d.Revoked);
        if (device is null)
        {
            job = null!;
        }
        else
        {
            var printerIndex = device.Printers.Select(p => (string?)p?["key"]).ToList().IndexOf(key);
            var base64 = (string?)body["payload_base64"];
            job = new Job
            {
                Id = state.Data.NextJobId++,
                DeviceId = device.Id,
                PrinterId = printerIndex + 1,
                PrinterKey = key,
                Language = (string?)body["language"] ?? "zpl",
                Copies = (int?)body["copies"],
                Encoding = base64 is null ? "utf8" : "base64",
                Payload = base64 ?? (string?)body["payload"] ?? "",
                ExpiresAt = (DateTimeOffset?)body["expires_at"],
            };
            state.Data.Jobs.Add(job);
            Save();
        }
    }
    if (job is null)
    {
        await Reply(context, 409, new JsonObject { ["message"] = "No device is enrolled." });
        return;
    }
    await Announce(job.DeviceId, "job.created", new JsonObject { ["job_id"] = job.Id });
    await Reply(context, 201, new JsonObject { ["job_id"] = job.Id, ["device_id"] = job.DeviceId });
});

app.MapPost("/stub/jobs/{id:int}/cancel", async (int id) =>
{
    Job? job;
    lock (state)
    {
        job = state.Data.Jobs.FirstOrDefault(j => j.Id == id);
        if (job is not null && job.State == "queued") job.State = "cancelled";
        Save();
    }
    if (job is null) return Results.NotFound();
    await Announce(job.DeviceId, "job.cancelled", new JsonObject { ["job_id"] = id });
    return Results.Json(new JsonObject { ["job_id"] = id, ["state"] = job.State });
});

app.MapPost("/stub/devices/{id:int}/revoke", (int id) =>
{
    lock (state)
    {
        if (state.Data.Devices.FirstOrDefault(d => d.Id == id) is not { } device) return Results.NotFound();
        device.Revoked = true;
        Save();
        return Results.Json(new JsonObject { ["device_id"] = id, ["revoked"] = true });
    }
});

app.MapPost("/stub/devices/{id:int}/rescan", async (int id) =>
    Results.Json(new JsonObject { ["sent_to"] = await Announce(id, "printers.rescan", new JsonObject()) }));

app.MapPost("/stub/devices/{id:int}/reconnect", async (int id, int? after_ms) =>
    Results.Json(new JsonObject { ["sent_to"] = await Announce(id, "device.reconnect", new JsonObject { ["after_ms"] = after_ms ?? 0 }) }));

app.MapPost("/stub/update", async context =>
{
    var body = await Body(context);
    var version = (string?)body["version"];
    Update? update = null;
    if (!string.IsNullOrEmpty(version))
    {
        var file = $"Dravodex-{version}.msi";
        Directory.CreateDirectory(Path.Combine(home, "downloads"));
        File.WriteAllText(Path.Combine(home, "downloads", file), $"Dravodex {version} installer (stand-in package)\n");
        update = new Update
        {
            Version = version,
            Required = (bool?)body["required"] ?? false,
            NotesUrl = (string?)body["notes_url"],
            DownloadUrl = $"https://localhost:{httpsPort}/downloads/{file}",
        };
    }
    lock (state)
    {
        state.Data.Update = update;
        Save();
    }
    await Reply(context, 200, new JsonObject { ["update"] = JsonSerializer.SerializeToNode(update, Store.Json) });
});

app.MapPost("/stub/minimum-version", async context =>
{
    var version = (string?)(await Body(context))["version"];
    lock (state)
    {
        state.Data.MinimumVersion = string.IsNullOrEmpty(version) ? null : Version.Parse(version).ToString();
        Save();
    }
    await Reply(context, 200, new JsonObject { ["minimum_version"] = state.Data.MinimumVersion });
});

app.MapPost("/stub/live/{what}", async (string what) =>
{
    liveDown = what == "down";
    if (liveDown)
    {
        foreach (var socket in sockets.Values)
            await socket.CloseAsync();
    }
    return Results.Json(new JsonObject { ["live"] = liveDown ? "down" : "up" });
});

app.MapGet("/stub/state", () =>
{
    lock (state)
    {
        var view = JsonSerializer.SerializeToNode(state.Data, Store.Json)!.AsObject();
        view.Remove("secret");
        foreach (var device in view["devices"]!.AsArray())
            device!.AsObject().Remove("token");
        view["live_down"] = liveDown;
        view["live_channels"] = new JsonArray(sockets.Values.Select(s => (JsonNode?)s.Channel).ToArray());
        return Results.Text(view.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), "application/json");
    }
});

Console.WriteLine($"Dravodex server stand-in: API https://localhost:{httpsPort}, live channel and /stub/ controls http://127.0.0.1:{livePort}, state in {home}");
app.Run();

// MARK: - Helpers

void Save() => state.Save();

async Task<JsonObject> Body(HttpContext context)
    => (await JsonNode.ParseAsync(context.Request.Body) as JsonObject) ?? new JsonObject();

static Task Reply(HttpContext context, int status, JsonNode body)
{
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    return context.Response.WriteAsync(body.ToJsonString());
}

// The device whose unrevoked token the request carries (and, given an id, that it is that device's own);
// otherwise answers 401 or 403 and returns null.
async Task<Device?> DeviceFor(HttpContext context, int? id)
{
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ") ? header[7..] : null;
    Device? device;
    lock (state)
        device = state.Data.Devices.FirstOrDefault(d => d.Token == token && !d.Revoked);
    if (device is null)
    {
        await Reply(context, 401, new JsonObject { ["message"] = "Unauthenticated." });
        return null;
    }
    if (id is not null && id != device.Id)
    {
        await Reply(context, 403, new JsonObject { ["message"] = "Not this device." });
        return null;
    }
    return device;
}

async Task<Job?> JobFor(HttpContext context, int id)
{
    if (await DeviceFor(context, null) is not { } device) return null;
    Job? job;
    lock (state)
        job = state.Data.Jobs.FirstOrDefault(j => j.Id == id && j.DeviceId == device.Id);
    if (job is null)
        await Reply(context, 404, new JsonObject { ["message"] = "No such job." });
    return job;
}

string Signature(string socketId, string channel)
{
    using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(state.Data.Secret));
    return AppKey + ":" + Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{socketId}:{channel}")));
}

// Sends an event on a device's channel; returns how many connections it reached.
async Task<int> Announce(int deviceId, string name, JsonObject data)
{
    var targets = sockets.Values.Where(s => s.Channel == $"private-device.{deviceId}").ToList();
    foreach (var socket in targets)
        await socket.SendAsync(name, socket.Channel, data);
    Console.WriteLine($"Sent {name} {data.ToJsonString()} to device {deviceId} ({targets.Count} connection(s))");
    return targets.Count;
}

// A self-signed certificate for localhost, made once and written out as PEM for whoever must trust it.
static X509Certificate2 Certificate(string home)
{
    var pfx = Path.Combine(home, "localhost.pfx");
    if (!File.Exists(pfx))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(home, "localhost.pem"), made.ExportCertificatePem());
    }
    return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

sealed class LiveSocket(WebSocket socket, string id)
{
    private readonly SemaphoreSlim _sending = new(1, 1);
    public string Id { get; } = id;
    public string? Channel { get; set; }

    public async Task SendAsync(string name, string? channel, JsonObject data)
    {
        var message = new JsonObject { ["event"] = name, ["data"] = data.ToJsonString() };
        if (channel is not null) message["channel"] = channel;
        await _sending.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { _sending.Release(); }
    }

    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[16384];
        using var text = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(text.ToArray());
    }

    // Sends the close frame without waiting for the answer, which the receive loop reads.
    public Task CloseAsync() => socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "Live connections are down", CancellationToken.None);
}

sealed class Store
{
    public static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };
    private string _path = "";
    public Data Data { get; private set; } = new();

    public static Store Load(string path) => new()
    {
        _path = path,
        Data = File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json)! : new Data(),
    };

    public void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(Data, Json));
}

sealed class Data
{
    public string Secret { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public int NextDeviceId { get; set; } = 1;
    public int NextJobId { get; set; } = 1;
    public List<string> Codes { get; set; } = [];
    public List<Device> Devices { get; set; } = [];
    public List<Job> Jobs { get; set; } = [];
    public Update? Update { get; set; }
    public string? MinimumVersion { get; set; }
}

sealed class Device
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Token { get; set; } = "";
    public string? MachineId { get; set; }
    public string? OsVersion { get; set; }
    public string? AgentVersion { get; set; }
    public bool Revoked { get; set; }
    public int Heartbeats { get; set; }
    public DateTimeOffset? LastHeartbeat { get; set; }
    public int PrinterReports { get; set; }
    public JsonArray Printers { get; set; } = [];
}

sealed class Job
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public int PrinterId { get; set; }
    public string PrinterKey { get; set; } = "";
    public string Language { get; set; } = "";
    public int? Copies { get; set; }
    public string Encoding { get; set; } = "utf8";
    public string Payload { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public string State { get; set; } = "queued";
    public JsonObject? Result { get; set; }
}

sealed class Update
{
    public string Version { get; set; } = "";
    public bool Required { get; set; }
    public string? NotesUrl { get; set; }
    public string DownloadUrl { get; set; } = "";
}
