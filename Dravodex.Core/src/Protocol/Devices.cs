using System.Net;
using System.Text.Json.Serialization;

namespace Dravodex.Core.Protocol;

/// <summary>A newer agent the server offers, as announced in a heartbeat.</summary>
public sealed record AgentUpdate
{
    [JsonPropertyName("version")]
    public required string Version { get; init; }

    [JsonPropertyName("required")]
    public bool Required { get; init; }

    [JsonPropertyName("notes_url")]
    public string? NotesUrl { get; init; }

    /// <summary>Where the installer package is downloaded from.</summary>
    [JsonPropertyName("download_url")]
    public required string DownloadUrl { get; init; }
}

public sealed record HeartbeatResponse
{
    [JsonPropertyName("update")]
    public AgentUpdate? Update { get; init; }
}

public sealed record EnrollmentRequest
{
    [JsonPropertyName("enrollment_code")]
    public required string EnrollmentCode { get; init; }

    [JsonPropertyName("machine_id")]
    public required string MachineId { get; init; }

    [JsonPropertyName("hostname")]
    public required string Hostname { get; init; }

    [JsonPropertyName("os_version")]
    public required string OsVersion { get; init; }

    [JsonPropertyName("agent_version")]
    public required string AgentVersion { get; init; }
}

public sealed record EnrollmentResponse
{
    [JsonPropertyName("token")]
    public required string Token { get; init; }

    [JsonPropertyName("device_id")]
    public required int DeviceId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("reverb")]
    public required ReverbSettings Reverb { get; init; }
}

/// <summary>Where the live (Pusher-protocol) connection is opened.</summary>
public sealed record ReverbSettings
{
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("host")]
    public required string Host { get; init; }

    [JsonPropertyName("port")]
    public required int Port { get; init; }

    [JsonPropertyName("scheme")]
    public required string Scheme { get; init; }

    [JsonIgnore]
    public bool IsSecure => string.Equals(Scheme, "https", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsLoopback => string.Equals(Host, "localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(Host, out var address) && IPAddress.IsLoopback(address));

    /// <summary>An unencrypted live connection is only acceptable when it never leaves this computer.</summary>
    [JsonIgnore]
    public bool IsAcceptable => IsSecure || IsLoopback;
}

/// <summary>A printer as this computer reports it to the server.</summary>
public sealed record ReportedPrinter
{
    /// <summary>What a job's printer_key names this printer by.</summary>
    [JsonPropertyName("key")]
    public required string Key { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("language")]
    public required PrinterLanguage Language { get; init; }

    /// <summary>"online" when the printer is ready.</summary>
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("status_message")]
    public string? StatusMessage { get; init; }
}

public sealed record PrinterSyncRequest
{
    [JsonPropertyName("printers")]
    public IReadOnlyList<ReportedPrinter> Printers { get; init; } = [];
}
