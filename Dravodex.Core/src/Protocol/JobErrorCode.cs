/*
 * Defines the job failure codes used in JSON; the converter attribute makes System.Text.Json read
 * and write each member as its attribute string rather than as an integer.
 */
using System.Text.Json.Serialization;

namespace Dravodex.Core.Protocol;

/// <summary>Error codes; kebab-free snake_case on the wire via explicit JsonStringEnumMemberName.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<JobErrorCode>))]
public enum JobErrorCode
{
    /// <summary>
    /// Renaming a C# member keeps its wire string, but editing an attribute string changes what
    /// peers must send.
    /// </summary>
    [JsonStringEnumMemberName("printer_unreachable")]
    PrinterUnreachable,
    [JsonStringEnumMemberName("printer_error")]
    PrinterError,
    [JsonStringEnumMemberName("unsupported_language")]
    UnsupportedLanguage,
    [JsonStringEnumMemberName("payload_invalid")]
    PayloadInvalid,
    [JsonStringEnumMemberName("write_timeout")]
    WriteTimeout,
    [JsonStringEnumMemberName("job_expired")]
    JobExpired,
    [JsonStringEnumMemberName("cancelled")]
    Cancelled,
    [JsonStringEnumMemberName("internal")]
    Internal,
}
