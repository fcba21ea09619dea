using Dravodex.Core.Protocol;
using Dravodex.Core.Support;

namespace Dravodex.Core.Agent;

/// <summary>
/// The long-running worker. Decides when to enumerate printers, when to
/// ask the server for work and when to go quiet, and keeps doing all of
/// that until told to stop. The decisions live here rather than in
/// anything platform-specific, so every platform behaves the same way and
/// the whole thing is testable without real printers or timers.
/// </summary>
public sealed class DravodexAgent
{
    private AgentSettings settings;
    private DravodexApiClient api;
    private JobRunner jobs;
    private IPrinterSource printers;
    private IAgentLogger logger;

    /// <summary>
    /// This is `volatile` because socket callbacks and the loops read and write it from different
    /// threads.
    /// </summary>
    private volatile AgentStatus status;

    internal static readonly TimeSpan PollWhenConnected = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan PollWhenDisconnected = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan StartupSyncRetryDelay = TimeSpan.FromSeconds(5);

    /// How many failed connections in a row before saying the server isn't answering.
    internal const int RealtimeGiveUpAfter = 5;

    public DravodexAgent(AgentSettings settings, DravodexApiClient api, JobRunner jobs, IPrinterSource printers, IAgentLogger logger) {
        this.settings = settings;
        this.api = api;
        this.jobs = jobs;
        this.printers = printers;
        this.logger = logger;
    }

    public AgentStatus Status => status;

    public AgentUpdate? AvailableUpdate { get; private set; }
    public event Action<AgentStatus>? OnStatusChanged;


    // MARK: - Run loop

    /// <summary>
    /// Run until cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken ct) {
        SetStatus(AgentStatus.Connecting);

        await using var socket = new ReverbClient(settings.Reverb, settings.DeviceId, api, logger);

        // Each event is awaited inside this handler, so a long job or drain here holds up whatever
        // the socket delivers next.
        socket.OnEvent += async (e) => {
            switch (e) {
                case ReverbEvent.Connected:
                    SetStatus(AgentStatus.Connected);
                    // On every (re)connect, the agent catches up on jobs that may have been
                    // created while the socket was down.
                    await SafeDrainAsync(ct).ConfigureAwait(false);
                    break;
                case ReverbEvent.Disconnected d:
                    SetStatus(d.Attempt >= RealtimeGiveUpAfter ? AgentStatus.RealtimeUnavailable : AgentStatus.Degraded);
                    break;
                case ReverbEvent.JobCreated created:
                    await jobs.RunAsync(created.JobId, ct).ConfigureAwait(false);
                    break;
                case ReverbEvent.JobCancelled cancelled:
                    logger.Info($"Job {cancelled.JobId} was cancelled");
                    break;
                case ReverbEvent.PrintersRescanRequested:
                    await SafeSyncPrintersAsync(ct).ConfigureAwait(false);
                    break;
                case ReverbEvent.ReconnectRequested rec:
                    await HandleReconnectAsync(socket, rec.AfterMilliseconds, ct).ConfigureAwait(false);
                    break;
            }
        };

        // The socket is started before the printer sync, so jobs that arrive during the startup
        // retries are not missed.
        socket.Start();

        await SyncPrintersOnStartupAsync(ct).ConfigureAwait(false);

        // Both loops run until cancelled. The heartbeat loop also ends on a rejected credential or
        // a required upgrade, but polling continues.
        var loops = new[] {
            HeartbeatLoopAsync(ct),
            PollLoopAsync(ct)
        };

        try {
            await Task.WhenAll(loops).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            // Normal shutdown.
        } finally {
            // Stopped in `finally`, so the socket is closed even when a loop throws something
            // other than cancellation.
            await socket.StopAsync().ConfigureAwait(false);
            SetStatus(AgentStatus.Stopped);
        }
    }

    private async Task HandleReconnectAsync(ReverbClient socket, int afterMilliseconds, CancellationToken ct) {
        logger.Info($"Server asked us to reconnect in {afterMilliseconds}ms");

        // Drop the socket on its own, then come back — without holding up
        // the listener while the delay runs out.
        _ = Task.Run(async () => {
            await socket.StopAsync().ConfigureAwait(false);
            // A negative delay from the server is clamped to zero.
            await Task.Delay(Math.Max(afterMilliseconds, 0), ct).ConfigureAwait(false);
            socket.Start();
        }, ct);

        await Task.CompletedTask;
    }

    // MARK: - Loops

    private async Task HeartbeatLoopAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                var update = await api.HeartbeatAsync(settings.DeviceId, ct).ConfigureAwait(false);
                NoteAvailableUpdate(update);
            } catch (DravodexApiException.CredentialRejected) {
                // A revoked credential is permanent, not transient; retrying
                // every minute would gain nothing and would spam the user.
                logger.Error("This computer's access was removed. Set it up again to reconnect.");
                SetStatus(AgentStatus.CredentialRejected);
                break;
            } catch (DravodexApiException.UpgradeRequired ex) {
                logger.Error($"This version of Dravodex is too old for the server and has stopped printing. Update to {ex.MinimumVersion} or later.");
                SetStatus(AgentStatus.UpdateRequired);
                break;
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                // Transient network trouble is normal for a printer on a
                // shop-floor connection, and the next beat will say hello again.
                logger.Debug($"Heartbeat failed: {ex.Message}");
            }

            // The delay is measured from the end of the previous beat, so slow requests stretch
            // the interval.
            await Task.Delay(HeartbeatInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task PollLoopAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            await SafeDrainAsync(ct).ConfigureAwait(false);
            // While the socket is not Connected, the poll runs more often (15s instead of 60s) to
            // make up for missing realtime events.
            await Task.Delay(
            status == AgentStatus.Connected
            ? PollWhenConnected
            : PollWhenDisconnected, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Absorbs all failures except cancellation, so neither the poll loop nor the connect handler
    /// stops because of one bad drain.
    /// </summary>
    private async Task SafeDrainAsync(CancellationToken ct) {
        try {
            await jobs.DrainPendingAsync(settings.DeviceId, ct).ConfigureAwait(false);
        } catch (DravodexApiException.CredentialRejected) {
            SetStatus(AgentStatus.CredentialRejected);
        } catch (DravodexApiException.UpgradeRequired) {
            SetStatus(AgentStatus.UpdateRequired);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            logger.Debug($"Could not fetch pending jobs: {ex.Message}");
        }
    }

    /// <summary>
    /// Retries if enumeration comes back empty a few times, because that
    /// can mean Windows had not finished bringing printers up when the
    /// agent started; it does not require exact timing. Only on an empty
    /// result: a printer that cannot be reported has nothing useful a
    /// retry will fix.
    /// </summary>
    internal const int StartupSyncAttempts = 4;

    private async Task SyncPrintersOnStartupAsync(CancellationToken ct) {
        int attempt = 1;

        while (attempt <= StartupSyncAttempts) {
            // On the last attempt, an empty result is announced to the user. Earlier empty results
            // are only logged at Debug level.
            bool isLastAttempt = attempt == StartupSyncAttempts;

            if (await SafeSyncPrintersAsync(ct, announceEmpty: isLastAttempt).ConfigureAwait(false)) {
                return;
            }

            if (!isLastAttempt) {
                logger.Debug($"No printers yet; checking again ({attempt}/{StartupSyncAttempts})");
                await Task.Delay(StartupSyncRetryDelay, ct).ConfigureAwait(false);
            }

            attempt++;
        }
    }

    private async Task<bool> SafeSyncPrintersAsync(CancellationToken ct, bool announceEmpty = true) {
        try {
            // The list is sent even when it is empty, so the server learns that nothing is
            // attached.
            IReadOnlyList<ReportedPrinter> found = printers.Enumerate();
            await api.SyncPrintersAsync(settings.DeviceId, new PrinterSyncRequest { Printers = found }, ct).ConfigureAwait(false);

            if (found.Count == 0) {
                if (announceEmpty) {
                    logger.Info("No printers found on this computer. Check they appear in Windows under Settings → Printers & scanners; network printers must be added there, or added in Dravodex by address.");
                }

                // Only an empty list returns false, which is what makes the startup loop try
                // again.
                return false;
            }

            logger.Info($"Reported {found.Count} printer(s)");
            return true;
        } catch (DravodexApiException.UpgradeRequired) {
            // These return true because retrying cannot fix the failure. True ends the startup
            // loop and does not mean success.
            return true;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            logger.Error($"Could not report printers: {ex.Message}");
            return true;
        }
    }

    // MARK: - Updates

    /// Save whatever the server last said is available. "None available" clears the
    /// last announcement: a heartbeat that stops mentioning one has usually
    /// overtaken whatever was offered.
    private void NoteAvailableUpdate(AgentUpdate? update) {
        // Compares versions only. Both being null, or an unchanged version, causes no log and no
        // notification.
        if (AvailableUpdate?.Version == update?.Version) {
            return;
        }

        AvailableUpdate = update;

        if (update != null) {
            logger.Info($"Dravodex {update.Version} is available. This computer is running {AgentVersion.Current}.");
        }

        // Raises the status event so listeners pick up `AvailableUpdate`, even though the status
        // itself did not change.
        OnStatusChanged?.Invoke(status);
    }

    private void SetStatus(AgentStatus status) {
        // Repeated identical statuses raise no event.
        if (this.status == status) {
            return;
        }

        this.status = status;
        OnStatusChanged?.Invoke(status);
    }
}
