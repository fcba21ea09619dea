using System.Text.Json;
using Dravodex.Core.Protocol;

namespace Dravodex.Core.Agent;

/// <summary>
/// A failure during first-time setup, with a message fit to show the user as-is.
/// </summary>
public sealed class EnrollmentException(EnrollmentFailure failure, string message) : Exception(message)
{
    public EnrollmentFailure Failure { get; } = failure;
}

/// <summary>
/// The first-time setup that turns a setup code into a credential: the agent's one
/// privileged interaction, done before any of the realtime machinery is involved.
/// </summary>
public sealed class Enrollment
{
    /// <summary>The managed Dravodex server, as a host with no scheme.</summary>
    public const string DefaultServerHost = "manage.agent-host.example";

    /// <summary>Crockford Base32: the server's own alphabet, with the look-alikes dropped.</summary>
    private const string CodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    private readonly DravodexApiClient.Configuration? configuration;
    private readonly Func<HttpMessageHandler>? handlerFactory;

    public Enrollment(DravodexApiClient.Configuration? configuration = null, Func<HttpMessageHandler>? handlerFactory = null)
    {
        this.configuration = configuration;
        this.handlerFactory = handlerFactory;
    }

    /// <summary>The managed server, ready for <see cref="NormaliseServerUrl"/>.</summary>
    public static Uri DefaultServerUrl => new($"https://{DefaultServerHost}");

    /// <summary>
    /// Accepts "dravodex.example.com", "http://…", "https://…/admin" — whatever was
    /// typed — and returns the base URL to talk to.
    ///
    /// Plain http is refused outright rather than defaulted: enrolling over it would
    /// send the setup code and the issued credential in the clear, and both are
    /// bearer material for the life of this machine.
    /// </summary>
    public static Uri NormaliseServerUrl(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.Length == 0)
        {
            return DefaultServerUrl;
        }

        var candidate = trimmed.Contains("://", StringComparison.Ordinal) ? trimmed : $"https://{trimmed}";
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            throw new EnrollmentException(EnrollmentFailure.ServerUrlMalformed, "That server address isn't valid. It should look like https://dravodex.example.com.");
        }

        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            throw new EnrollmentException(EnrollmentFailure.ServerUrlInsecure, "Dravodex will only set up over https. Doing this over http would send your code and this computer's credential across the network in the clear.");
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new EnrollmentException(EnrollmentFailure.ServerUrlMalformed, "That server address isn't valid. It should look like https://dravodex.example.com.");
        }

        // Rebuilt from scheme, host and port only: a pasted "/admin" path or "?utm=…"
        // suffix would otherwise end up baked into every API call that follows.
        var builder = new UriBuilder(Uri.UriSchemeHttps, uri.Host);
        if (!uri.IsDefaultPort)
        {
            builder.Port = uri.Port;
        }

        return builder.Uri;
    }

    /// <summary>Canonicalises a setup code the same way the server does before comparing it.</summary>
    public static string NormaliseCode(string input)
    {
        // People retype these in all sorts of forms: lowercase, without the hyphens,
        // surrounded by spaces, with the "PRNT" prefix kept or dropped. All of them are fine.
        var core = input.Trim().ToUpperInvariant()
            .Replace(" ", string.Empty)
            .Replace("-", string.Empty);

        if (core.Length == 0)
        {
            throw new EnrollmentException(EnrollmentFailure.CodeEmpty, "Enter the setup code from the Dravodex dashboard.");
        }

        var body = core.StartsWith("PRNT", StringComparison.Ordinal) ? core[4..] : core;
        if (body.Length != 8 || !body.All(CodeAlphabet.Contains))
        {
            throw new EnrollmentException(EnrollmentFailure.CodeMalformed, "Setup codes look like PRNT-4F2A-9CDK. Check the code and try again.");
        }

        return $"PRNT-{body[..4]}-{body[4..]}";
    }

    /// <summary>
    /// Runs the handshake and persists the result. On success this machine holds a live
    /// credential and settings; the caller's only remaining job is to start running.
    /// </summary>
    public async Task<AgentSettings> EnrollAsync(
        string rawServerUrl,
        string rawCode,
        string agentVersion,
        IMachineIdentity identity,
        ICredentialStore credentials,
        CancellationToken ct = default)
    {
        var serverUrl = NormaliseServerUrl(rawServerUrl);
        var code = NormaliseCode(rawCode);

        var machineId = identity.StableId
            ?? throw new EnrollmentException(EnrollmentFailure.MachineIdentityUnavailable, "Could not read this computer's hardware identifier.");

        var configuration = (this.configuration ?? new DravodexApiClient.Configuration { BaseUrl = serverUrl, AgentVersion = agentVersion }) with
        {
            BaseUrl = serverUrl,
            AgentVersion = agentVersion,
        };

        using var client = new DravodexApiClient(configuration, handlerFactory?.Invoke());

        EnrollmentResponse issued;
        try
        {
            issued = await client.EnrollAsync(
                new EnrollmentRequest
                {
                    EnrollmentCode = code,
                    MachineId = machineId,
                    Hostname = identity.Hostname,
                    OsVersion = identity.OsVersion,
                    AgentVersion = agentVersion,
                },
                ct).ConfigureAwait(false);
        }
        catch (DravodexApiException error)
        {
            throw Translate(error);
        }
        catch (HttpRequestException error)
        {
            throw new EnrollmentException(EnrollmentFailure.Unreachable, $"Could not reach the server. {error.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new EnrollmentException(EnrollmentFailure.Unreachable, "The server did not respond in time.");
        }

        if (!issued.Reverb.IsAcceptable)
        {
            throw new EnrollmentException(
                EnrollmentFailure.Server,
                $"This server asked us to open an unencrypted realtime connection to {issued.Reverb.Host}. Dravodex will not do that. Set REVERB_SCHEME=https on the server and try again.");
        }

        credentials.SaveToken(issued.Token);

        var settings = new AgentSettings
        {
            DeviceId = issued.DeviceId,
            DeviceName = issued.Name,
            ServerUrl = serverUrl.ToString(),
            Reverb = issued.Reverb,
        };
        credentials.SaveSettings(settings);

        return settings;
    }

    /// <summary>
    /// Maps an API failure onto the user-facing message. Kept separate from the
    /// success path so the wording lives in one place.
    /// </summary>
    internal static EnrollmentException Translate(DravodexApiException error)
    {
        switch (error)
        {
            case DravodexApiException.Http { Status: 404 or 409 or 422 } http:
                var reason = HumanMessage(http.Body);
                if (reason is not null && !reason.Contains("code", StringComparison.OrdinalIgnoreCase))
                {
                    // A reason from the server that is not about the code itself is
                    // more useful than any wording of ours.
                    return new EnrollmentException(EnrollmentFailure.Server, reason);
                }

                return CodeRejected();

            case DravodexApiException.Http { Status: 429 }:
                return new EnrollmentException(EnrollmentFailure.Server, "Too many attempts. Wait a minute and try again.");

            case DravodexApiException.UpgradeRequired upgrade:
                return new EnrollmentException(EnrollmentFailure.Server, $"This version of Dravodex is too old for that server. Update to {upgrade.MinimumVersion} or later.");

            case DravodexApiException.NotAuthenticated:
            case DravodexApiException.CredentialRejected:
                return CodeRejected();

            case DravodexApiException.Http http:
                return new EnrollmentException(EnrollmentFailure.Server, HumanMessage(http.Body) ?? $"The server returned an error ({http.Status}).");

            default:
                return new EnrollmentException(EnrollmentFailure.Unreachable, error.Message);
        }
    }

    private static EnrollmentException CodeRejected()
    {
        return new EnrollmentException(EnrollmentFailure.CodeRejected, "That code wasn't accepted. Codes expire after a few minutes and work only once — make a fresh one in the dashboard under Computers → Add a computer.");
    }

    /// <summary>
    /// Pulls the human-readable "message" out of a JSON error body, if there is one —
    /// kept to at most 200 characters.
    /// </summary>
    internal static string? HumanMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
            {
                var text = message.GetString();
                return string.IsNullOrEmpty(text) || text.Length > 200 ? null : text;
            }
        }
        catch (JsonException)
        {
            // Not JSON at all (a proxy error page, say) — no human message to lift out of it.
        }

        return null;
    }
}
