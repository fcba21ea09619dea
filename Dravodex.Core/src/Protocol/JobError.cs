namespace Dravodex.Core.Protocol;

/// <summary>Why a job failed, as reported to the server.</summary>
public sealed record JobError(JobErrorCode Code, string Message);

/// <summary>A job that cannot be printed, with the error to report for it.</summary>
public sealed class JobFailedException(JobErrorCode code, string message) : Exception(message)
{
    public JobError Error { get; } = new(code, message);
}
