using Dravodex.Core.Agent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravodex.Core.Protocol;

/// <summary>
/// Source-generated JSON metadata for every type that crosses the Agent ↔ Host
/// boundary.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
// Protocol records.
[JsonSerializable(typeof(AgentUpdate))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(EnrollmentRequest))]
[JsonSerializable(typeof(EnrollmentResponse))]
[JsonSerializable(typeof(ReverbSettings))]
[JsonSerializable(typeof(AgentSettings))]
[JsonSerializable(typeof(ReportedPrinter))]
[JsonSerializable(typeof(PrinterSyncRequest))]
[JsonSerializable(typeof(PendingJob))]
[JsonSerializable(typeof(PendingJobsResponse))]
[JsonSerializable(typeof(JobPayload))]
[JsonSerializable(typeof(JobResultRequest))]
[JsonSerializable(typeof(JobErrorBody))]
// Framework primitives the host and agent serialize directly.
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(JsonElement))]
public sealed partial class DravodexJsonContext : JsonSerializerContext;
