using System.Text.Json.Serialization;
using Dravodex.Core.Protocol;

namespace Dravodex.Core.Agent;

/// <summary>
/// What the agent knows about itself once enrolled.
/// </summary>
public sealed record AgentSettings
{
    /// <summary>
    /// JSON names are pinned here, so renaming a C# property does not change the snake_case keys
    /// already stored.
    /// </summary>
    [JsonPropertyName("device_id")]
    public required int DeviceId { get; init; }

    [JsonPropertyName("device_name")]
    public required string DeviceName { get; init; }

    [JsonPropertyName("server_url")]
    public required string ServerUrl { get; init; }

    [JsonPropertyName("reverb")]
    public required ReverbSettings Reverb { get; init; }

    /// <summary>The enrolled server as a URI, for connecting and display.</summary>
    [JsonIgnore]
    public Uri ServerUri => new(ServerUrl);
}
