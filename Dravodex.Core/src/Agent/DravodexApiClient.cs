/*
 * Every server call goes through SendCoreAsync, which adds the bearer token to authenticated
 * calls, reads the whole reply as a string and turns any non-success status into a
 * DravodexApiException via MapFailure. Typed calls then decode that string with the
 * source-generated metadata in DravodexJsonContext. GetAsync and SendAsync go through Decode,
 * which treats malformed or null JSON as an error, while HeartbeatAsync and AuthorizeChannelAsync
 * read their bodies more loosely. The token lives in one mutable field set by UseToken, so it must
 * be set before any authenticated call; EnrollAsync is the only call sent without it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Dravodex.Core.Protocol;

namespace Dravodex.Core.Agent;

/// <summary>
/// Thin wrapper over <see cref="HttpClient"/>: encodes and decodes the
/// request/response DTOs in <c>Dravodex.Core.Protocol</c> and translates
/// HTTP failures into <see cref="DravodexApiException"/>. No retry loop and
/// no polling loop: those policy decisions live in the agent core, where
/// the different strategies for printing (retry, because a lost print is
/// worse than a late one) versus heartbeating (do not, the next one is
/// already scheduled) are visible rather than buried here.
/// </summary>
public sealed class DravodexApiClient : IDisposable
{
    // MARK: - Configuration & state

    private readonly Configuration _config;
    private readonly HttpClient _http;
    /// <summary>
    /// Null or empty means every authenticated call throws NotAuthenticated before anything is
    /// sent.
    /// </summary>
    private string? _token;

    public DravodexApiClient(Configuration config, HttpMessageHandler? handler = null) {
        _config = config;
        // With a supplied handler, disposeHandler: true means disposing this client also disposes
        // that handler, so the caller must not reuse it afterwards.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        // Request paths are relative with no leading slash, so they resolve under this base; for a
        // base path ending in "/app/", "api/v1/jobs/7" becomes "/app/api/v1/jobs/7".
        _http.BaseAddress = config.BaseUrl;
        _http.Timeout = config.Timeout;
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Default headers go on every request, including the unauthenticated enrollment.
        _http.DefaultRequestHeaders.Add("X-Dravodex-Agent-Version", config.AgentVersion);
    }

    /// <summary>
    /// Passing null clears the token, after which authenticated calls fail locally.
    /// </summary>
    public void UseToken(string? token) => _token = token;

    public bool HasToken => !string.IsNullOrEmpty(_token);

    // MARK: - Enrollment

    public Task<EnrollmentResponse> EnrollAsync(EnrollmentRequest request, CancellationToken ct = default)
    => SendAsync(HttpMethod.Post, "api/v1/devices/enroll", request,
        DravodexJsonContext.Default.EnrollmentRequest,
        DravodexJsonContext.Default.EnrollmentResponse,
        authenticated: false,
        ct: ct);

    // MARK: - Heartbeat

    /// <summary>Returns what, if anything, the server thinks is available.</summary>
    public async Task<AgentUpdate?> HeartbeatAsync(int deviceId, CancellationToken ct = default) {
        // A null content sends the POST with no body.
        var body = await SendCoreAsync(HttpMethod.Post, $"api/v1/devices/{deviceId}/heartbeat", content: null, authenticated: true, ct).ConfigureAwait(false);

        // A reply that is not valid JSON, or that decodes to null, is read as "no update" instead
        // of failing the heartbeat; a non-success status has already thrown from SendCoreAsync.
        try {
            return JsonSerializer.Deserialize(body, DravodexJsonContext.Default.HeartbeatResponse)?.Update;
        } catch (JsonException) {
            return null;
        }
    }

    // MARK: - Printers

    public Task SyncPrintersAsync(int deviceId, PrinterSyncRequest request, CancellationToken ct = default) => SendCoreAsync(
        HttpMethod.Put,
        $"api/v1/devices/{deviceId}/printers",
        content: JsonContent.Create(request, DravodexJsonContext.Default.PrinterSyncRequest),
        authenticated: true,
        ct: ct);

    // MARK: - Jobs

    /// <summary>Fetch the jobs waiting for this computer.</summary>
    public Task<PendingJobsResponse> PendingJobsAsync(int deviceId, CancellationToken ct = default)
=> GetAsync(
    $"api/v1/devices/{deviceId}/jobs/pending", DravodexJsonContext.Default.PendingJobsResponse, ct);

    public Task<JobPayload> FetchJobAsync(int jobId, CancellationToken ct = default)
    => GetAsync(
        $"api/v1/jobs/{jobId}", DravodexJsonContext.Default.JobPayload, ct);

    /// <summary>
    /// The reply body is discarded; only a non-success status, which throws, matters to the caller.
    /// </summary>
    public Task SubmitResultAsync(int jobId, JobResultRequest result, CancellationToken ct = default) => SendCoreAsync(
        HttpMethod.Post,
        $"api/v1/jobs/{jobId}/result",
        content: JsonContent.Create(result, DravodexJsonContext.Default.JobResultRequest),
        authenticated: true,
        ct: ct);


    // MARK: - Realtime channel auth

    /// <summary>
    /// Returns the `auth` signature for a private broadcast channel, given
    /// the connection's `socket_id` and the `channel_name` to subscribe to.
    /// </summary>
    public async Task<string> AuthorizeChannelAsync(string socketId, string channel, CancellationToken ct = default) {
        // The two fields are sent as a flat JSON object.
        var fields = new Dictionary<string, string> {
            ["socket_id"] = socketId,
            ["channel_name"] = channel
        };

        var body = await SendCoreAsync(HttpMethod.Post, "api/broadcasting/auth",
            JsonContent.Create(fields, DravodexJsonContext.Default.DictionaryStringString),
            authenticated: true,
            ct).ConfigureAwait(false);

        // TryReadString returns null for a missing key, a non-string value or an unparseable body,
        // so all three end in the Decoding exception below.
        var auth = TryReadString(body, "auth");

        if (auth == null) {
            throw new DravodexApiException.Decoding("Channel auth response had no 'auth' field");
        }

        return auth;
    }

    // MARK: - Transport

    private async Task<T> GetAsync<T>(string path, JsonTypeInfo<T> type, CancellationToken ct) {
        var body = await SendCoreAsync(HttpMethod.Get, path, content: null, authenticated: true, ct).ConfigureAwait(false);
        return Decode(body, type);
    }

    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        HttpMethod method,
        string path,
        TRequest body,
        JsonTypeInfo<TRequest> requestType,
        JsonTypeInfo<TResponse> responseType,
        bool authenticated,
        CancellationToken ct) {
        var json = await SendCoreAsync(method, path, JsonContent.Create(body, requestType), authenticated, ct).ConfigureAwait(false);
        return Decode(json, responseType);
    }

    /// <summary>
    /// Folds both a JsonException and a literal JSON null into Decoding, so typed calls report a
    /// bad body only as DravodexApiException.
    /// </summary>
    private static T Decode<T>(string body, JsonTypeInfo<T> type) {
        try {
            var result = JsonSerializer.Deserialize(body, type);
            if (result == null) {
                throw new DravodexApiException.Decoding($"{typeof(T).Name} decoded to null");
            }
            return result;

        } catch (JsonException ex) {
            throw new DravodexApiException.Decoding(ex.Message);
        }
    }

    private async Task<string> SendCoreAsync(HttpMethod method, string path, HttpContent? content, bool authenticated, CancellationToken ct) {
        using var request = new HttpRequestMessage(method, path);

        if (authenticated) {
            // The token is checked before any network I/O, so a missing credential costs no
            // request.
            if (string.IsNullOrEmpty(_token)) {
                throw new DravodexApiException.NotAuthenticated();
            }
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        // The request owns this content, and disposing the request at the end of the method
        // disposes it too.
        request.Content = content;

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so error replies can pass their text to
        // MapFailure.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode) {
            // 401 and 403 become CredentialRejected, 410 becomes Gone carrying "error_code", 426
            // becomes UpgradeRequired carrying "minimum_version" or "unknown", and any other
            // failure becomes Http with the status and the raw body.
            throw MapFailure(response.StatusCode, body);
        }

        return body;
    }

    /// <summary>Exposed for tests; the mapping is pure.</summary>
    internal static DravodexApiException MapFailure(HttpStatusCode status, string body)
    => status switch {
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
        => new DravodexApiException.CredentialRejected(),
        HttpStatusCode.Gone => new DravodexApiException.Gone(TryReadString(body,
            "error_code")),
        HttpStatusCode.UpgradeRequired
        => new DravodexApiException.UpgradeRequired(TryReadString(body, "minimum_version") ?? "unknown"),
        _ => new DravodexApiException.Http((int)status, body),
    };

    private static string? TryReadString(string body, string key) {
        try {
            using var doc = JsonDocument.Parse(body);

            // Reads only a top-level property of the root element.
            return doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        } catch (JsonException) {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    // MARK: - Nested types

    public sealed record Configuration {
        public required Uri BaseUrl { get; init; }
        public required string AgentVersion { get; init; }
        /// <summary>
        /// Defaults to 30 seconds and is copied into HttpClient.Timeout by the constructor.
        /// </summary>
        public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);
    }
}
