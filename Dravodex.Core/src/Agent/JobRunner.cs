/*
 * Runs print jobs by id. RunAsync filters out duplicates, then ExecuteAsync fetches the job, picks
 * a label-language driver and a transport, probes the printer, writes the prepared bytes and
 * reports the outcome. DrainPendingAsync feeds each pending job through RunAsync one after
 * another. Two sets share one lock: inFlight holds ids now running and seen holds ids whose
 * outcome is settled, with seenOrder keeping insertion order so the oldest can be evicted.
 * Printing failures become a reported Failed result, while result reports are retried with
 * backoff.
 */
using System.Diagnostics;
using Dravodex.Core.Language;
using Dravodex.Core.Protocol;
using Dravodex.Core.Support;
using Dravodex.Core.Transport;

namespace Dravodex.Core.Agent;

public sealed class JobRunner
{
    // MARK: - Dependencies

    private DravodexApiClient api;
    private ITransportResolver transports;
    private IAgentLogger logger;

    private int seenMaxSize;
    /// <summary>
    /// Once seen grows past seenMaxSize it is cut back to seenTargetSize; with the defaults, the
    /// 2001st entry evicts the oldest 1001, leaving 1000.
    /// </summary>
    private int seenTargetSize;

    private readonly Lock gate = new();
    private readonly List<int> seenOrder = new();
    private readonly HashSet<int> seen = new();
    private readonly HashSet<int> inFlight = new();

    public JobRunner(DravodexApiClient api, ITransportResolver transports, IAgentLogger logger,
                     int seenMaxSize = 2000, int seenTargetSize = 1000) {
        this.api = api;
        this.transports = transports;
        this.logger = logger;
        this.seenMaxSize = seenMaxSize;
        this.seenTargetSize = seenTargetSize;
    }

    // MARK: - Entry point

    /// Run one job to completion: fetch, claim, print, report.
    /// Never throws for job errors — only `OperationCanceledException`
    /// propagates. Safe to call twice with the same id; the second
    /// invocation is a no-op once the first has marked it seen.
    public async Task RunAsync(int jobId, CancellationToken ct = default) {
        // Checking seen and adding to inFlight under one lock means two concurrent deliveries of
        // the same id cannot both get through.
        lock (gate) {
            if (seen.Contains(jobId)) {
                logger.Debug($"Job {jobId} already handled, ignoring redelivery");
                return;
            }

            if (!inFlight.Add(jobId)) {
                logger.Debug($"Job {jobId} already in flight, ignoring");
                return;
            }
        }

        // Only Gone marks the job seen here; other errors, such as a failed fetch, leave it unseen
        // so a later drain or redelivery can try again.
        try {
            await ExecuteAsync(jobId, ct).ConfigureAwait(false);
        } catch (DravodexApiException.Gone) {
            // The server already finished it. Leave no error.
            MarkSeen(jobId);
            logger.Info($"Job {jobId} is no longer available; the server has already finished it");
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            logger.Error($"Job {jobId} failed: {ex.Message}");
        } finally {
            // Runs on cancellation too, so a cancelled job can be started again.
            lock (gate) {
                inFlight.Remove(jobId);
            }
        }
    }

    private async Task ExecuteAsync(int jobId, CancellationToken ct) {
        var job = await api.FetchJobAsync(jobId, ct).ConfigureAwait(false);

        // Expired jobs are marked seen first so a redelivery does not resend them, and are
        // reported without a start time.
        if (job.HasExpired) {
            MarkSeen(jobId);
            await ReportResultAsync(jobId, JobResultRequest.Failed(
                new JobError(JobErrorCode.JobExpired, "Expired before printing")),
                ct: ct
                ).ConfigureAwait(false);

            return;
        }

        // Taken before driver and transport lookup, so failures from those steps are reported with
        // this start time.
        var startedAt = DateTimeOffset.UtcNow;

        try {
            var driver = LabelLanguageDrivers.For(job.Language)
                ?? throw new JobFailedException(JobErrorCode.UnsupportedLanguage,
                    $"No driver for {job.Language}");

            var transport = transports.Resolve(job.PrinterKey, job.Copies)
                ?? throw new JobFailedException(JobErrorCode.PrinterUnreachable,
                    $"Printer {job.PrinterKey} is not attached to this computer");

            var prepared = driver.Prepare(job.Bytes(), job.Copies);

            // A failed probe stops the job before any bytes reach the printer.
            if (!await transport.ProbeAsync(ct).ConfigureAwait(false)) {
                throw new JobFailedException(JobErrorCode.PrinterUnreachable,
                     "The printer did not respond before the job was sent");
            }

            int written = await transport.WriteAsync(prepared, $"Dravodex job {jobId}", ct).ConfigureAwait(false);

            // Marked seen before reporting, so even if the report fails, a redelivery will not
            // print the label again.
            MarkSeen(jobId);
            await ReportResultAsync(jobId, JobResultRequest.Printed(startedAt, DateTimeOffset.UtcNow, written), ct: ct).ConfigureAwait(false);
            logger.Info($"Job {jobId}: printed {written}B on {job.PrinterKey}");
        } catch (JobFailedException ex) {
            MarkSeen(jobId);
            await ReportResultAsync(jobId, JobResultRequest.Failed(ex.Error, startedAt: startedAt), ct: ct).ConfigureAwait(false);
            logger.Error($"Job {jobId}: FAILED {ex.Error.Code} on {job.PrinterKey} — {ex.Message}");
        } catch (Exception ex) when (ex is not OperationCanceledException and not DravodexApiException) {
            MarkSeen(jobId);
            await ReportResultAsync(jobId, JobResultRequest.Failed(new JobError(JobErrorCode.Internal, ex.Message), startedAt: startedAt), ct: ct).ConfigureAwait(false);
            logger.Error($"Job {jobId}: INTERNAL ERROR on {job.PrinterKey} — {ex.Message}");
        }
    }

    // MARK: - Result reporting

    internal const int ResultReportAttempts = 4;

    /// <summary>
    /// Tries up to four times, waiting 0.5, 1 and 2 seconds after the first three failures; the
    /// 8-second cap is never reached at this attempt count. After the fourth failure it logs and
    /// returns without throwing, while cancellation still propagates.
    /// </summary>
    private async Task ReportResultAsync(int jobId, JobResultRequest result, CancellationToken ct) {
        int attempt = 0;

        while (true) {
            try {
                await api.SubmitResultAsync(jobId, result, ct).ConfigureAwait(false);
                break;
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                attempt++;

                if (attempt >= ResultReportAttempts) {
                    logger.Error($"Job {jobId}: finished but the result could not be reported after {attempt} attempts — {ex.Message}");
                    return;
                }

                var delay = TimeSpan.FromSeconds(Math.Min(0.5 * Math.Pow(2, attempt - 1), 8));

                logger.Debug($"Job {jobId}: result report failed, retrying in {delay.TotalSeconds}s");

                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
    }

    // MARK: - Catch-up

    /// Pull and run everything the server is holding for this computer.
    public async Task DrainPendingAsync(int deviceId, CancellationToken ct = default) {
        // A failure here throws to the caller, whereas each job's own errors are absorbed by
        // RunAsync, so one bad job does not stop the rest.
        var pending = await api.PendingJobsAsync(deviceId, ct).ConfigureAwait(false);

        foreach (var job in pending.Jobs) {
            await RunAsync(job.JobId, ct).ConfigureAwait(false);
        }
    }

    // MARK: - Seen-set management

    private void MarkSeen(int jobId) {
        lock (gate) {
            // An id already present returns early, so seenOrder never holds duplicates.
            if (!seen.Add(jobId)) {
                return;
            }

            seenOrder.Add(jobId);

            if (seenOrder.Count <= seenMaxSize) {
                return;
            }

            // With 2001 entries and a target of 1000, excess is 1001; the first 1001 ids, the
            // oldest, leave both the set and the list.
            int excess = seenOrder.Count - seenTargetSize;

            for (int i = 0; i < excess; i++) {
                seen.Remove(seenOrder[i]);
            }

            seenOrder.RemoveRange(0, excess);
        }
    }

    // For tests.
    internal bool HasSeen(int jobId) {
        lock (gate) {
            return seen.Contains(jobId);
        }
    }

    internal int SeenCount {
        get {
            lock (gate) {
                return seen.Count;
            }
        }
    }
}
