/*
 * Defines the JSON messages of a print-job exchange: a list of pending jobs, the full payload for
 * one job, and the result report sent back. JobPayload turns its inline text into bytes for the
 * printer. JobResultRequest's factories build either a printed report or a failed one, copying a
 * JobError into the wire-level JobErrorBody.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Dravodex.Core.Protocol;

public sealed record PendingJob
{
    [JsonPropertyName("job_id")]
    public required int JobId { get; init; }

    [JsonPropertyName("printer_id")]
    public required int PrinterId { get; init; }

    [JsonPropertyName("language")]
    public required PrinterLanguage Language { get; init; }
}

public sealed record PendingJobsResponse
{
    /// <summary>
    /// Defaults to an empty list, so a response without a "jobs" field still gives callers a list
    /// to iterate.
    /// </summary>
    [JsonPropertyName("jobs")]
    public IReadOnlyList<PendingJob> Jobs { get; init; } = [];
}

public sealed record JobPayload
{
    [JsonPropertyName("job_id")]
    public required int JobId { get; init; }

    [JsonPropertyName("printer_id")]
    public required int PrinterId { get; init; }

    [JsonPropertyName("printer_key")]
    public required string PrinterKey { get; init; }

    [JsonPropertyName("language")]
    public required PrinterLanguage Language { get; init; }

    [JsonPropertyName("copies")]
    public int Copies { get; set; } = 1;

    [JsonPropertyName("encoding")]
    public string? Encoding { get; init; } = "utf8";

    [JsonPropertyName("payload")]
    public string? Payload { get; init; }

    [JsonPropertyName("payload_url")]
    public string? PayloadUrl { get; init; }

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// Only the exact value "base64" selects base64 decoding; any other Encoding, null included, is
    /// read as UTF-8 text. A job with no inline Payload, or malformed base64, fails with
    /// PayloadInvalid.
    /// </summary>
    public byte[] Bytes()
    {
        if (Payload == null)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "Job has no inline payload");
        }
        if (Encoding == "base64")
        {
            try
            {
                return Convert.FromBase64String(Payload);
            }
            catch (FormatException)
            {
                throw new JobFailedException(
                    JobErrorCode.PayloadInvalid,
                    "Payload is not valid base64"
                );
            }
        }
        return System.Text.Encoding.UTF8.GetBytes(Payload);
    }

    /// <summary>
    /// A job with no ExpiresAt never expires. The clock is read on each access, so the answer can
    /// change between reads.
    /// </summary>
    public bool HasExpired => ExpiresAt is { } e && e < DateTimeOffset.UtcNow;
}

public sealed record JobResultRequest
{
    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("started_at")]
    public DateTimeOffset? StartedAt { get; init; }

    [JsonPropertyName("finished_at")]
    public DateTimeOffset? FinishedAt { get; init; }

    [JsonPropertyName("bytes_written")]
    public int? BytesWritten { get; init; }

    [JsonPropertyName("error")]
    public JobErrorBody? Error { get; init; }

    public static JobResultRequest Printed(
        DateTimeOffset startedAt,
        DateTimeOffset finishedAt,
        int bytesWritten
    )
    {
        return new JobResultRequest
        {
            State = "printed",
            StartedAt = startedAt,
            FinishedAt = finishedAt,
            BytesWritten = bytesWritten,
        };
    }

    /// <summary>
    /// FinishedAt falls back to the current time when omitted, while StartedAt stays null for a job
    /// that failed before printing began.
    /// </summary>
    public static JobResultRequest Failed(
        JobError error,
        DateTimeOffset? startedAt = null,
        DateTimeOffset? finishedAt = null
    )
    {
        return new JobResultRequest
        {
            State = "failed",
            StartedAt = startedAt,
            FinishedAt = finishedAt ?? DateTimeOffset.UtcNow,
            Error = new JobErrorBody { Code = error.Code, Message = error.Message },
        };
    }
}

public sealed record JobErrorBody
{
    [JsonPropertyName("code")]
    public required JobErrorCode Code { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
