namespace Dravodex.Core.Agent;

/// <summary>A failure reported by, or met while talking to, Dravodex's HTTP surface.</summary>
public abstract class DravodexApiException : Exception
{
    protected DravodexApiException(string message) : base(message) { }

    /// <summary>A response Dravodex answered with a status the agent doesn't otherwise classify.</summary>
    public sealed class Http : DravodexApiException
    {
        public int Status { get; }
        public string Body { get; }

        public Http(int status, string body) : base($"Dravodex answered {status}: {Summarise(body)}")
        {
            Status = status;
            Body = body;
        }

        /// <summary>
        /// Caps the body at 200 characters and marks the cut with an ellipsis. A 500-character body
        /// becomes its first 200 characters plus "…", while one of exactly 200 is kept whole.
        /// </summary>
        private static string Summarise(string body)
            => body.Length > 200 ? body.Substring(0, 200) + "…" : body;
    }

    /// <summary>Dravodex requires a newer agent than this one.</summary>
    public sealed class UpgradeRequired : DravodexApiException
    {
        public string MinimumVersion { get; }

        public UpgradeRequired(string minimumVersion) : base($"Dravodex requires agent version {minimumVersion} or later")
        {
            MinimumVersion = minimumVersion;
        }
    }

    /// <summary>What was asked for is no longer available.</summary>
    public sealed class Gone : DravodexApiException
    {
        public string Code { get; }

        public Gone(string? code) : base($"No longer available ({code ?? "gone"})")
        {
            Code = code ?? "gone";
        }
    }

    public sealed class Decoding : DravodexApiException
    {
        public Decoding(string detail) : base("Malformed response: " + detail) { }
    }

    /// <summary>
    /// Raised when no token is held at all, so its message points the user to setup rather than a
    /// retry.
    /// </summary>
    public sealed class NotAuthenticated : DravodexApiException
    {
        public NotAuthenticated() : base("No agent token — this computer is not set up") { }
    }

    public sealed class CredentialRejected : DravodexApiException
    {
        public CredentialRejected() : base("This computer's access was removed. Set it up again to reconnect.") { }
    }
}
