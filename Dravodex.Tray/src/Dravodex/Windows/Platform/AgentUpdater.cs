using System.ComponentModel;
using System.Diagnostics;
using Dravodex.Core.Protocol;
using Dravodex.Core.Support;

namespace Dravodex.Windows.Platform;

/// <summary>Downloads an announced update and hands it to Windows Installer.</summary>
public sealed class AgentUpdater
{
    /// <summary>
    /// Windows Installer exit codes: 3010 means the install succeeded but a restart is needed, 1602
    /// that the user cancelled it.
    /// </summary>
    private const int InstallerSucceededRebootRequired = 3010;
    private const int InstallerUserCancelled = 1602;

    private readonly IAgentLogger _logger;

    public AgentUpdater(IAgentLogger logger)
    {
        _logger = logger;
    }

    public enum Outcome
    {
        Completed,
        /// <summary>The user declined the installation.</summary>
        Cancelled,
        Failed,
    }

    public async Task<Outcome> InstallAsync(AgentUpdate update, CancellationToken ct = default)
    {
        try
        {
            // The file name carries the version, so downloading the same version again overwrites
            // the earlier file.
            var package = Path.Combine(Path.GetTempPath(), $"Dravodex-{update.Version}.msi");
            using (var http = new HttpClient())
            using (var response = await http.GetAsync(update.DownloadUrl, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                File.WriteAllBytes(package, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
            }
            _logger.Info($"Downloaded Dravodex {update.Version}; installing it");

            // /passive shows progress without prompts, and /norestart stops msiexec from
            // restarting Windows. That is why 3010 counts as completed.
            using var installer = Process.Start(new ProcessStartInfo("msiexec", $"/i \"{package}\" /passive /norestart") { UseShellExecute = false })!;
            // Cancelling ct ends only this wait; msiexec keeps running.
            await installer.WaitForExitAsync(ct).ConfigureAwait(false);
            switch (installer.ExitCode)
            {
                case 0 or InstallerSucceededRebootRequired:
                    _logger.Info($"Dravodex {update.Version} was installed");
                    return Outcome.Completed;
                case InstallerUserCancelled:
                    _logger.Info($"The update to {update.Version} was cancelled");
                    return Outcome.Cancelled;
                default:
                    _logger.Error($"Windows Installer could not install Dravodex {update.Version} (exit code {installer.ExitCode})");
                    return Outcome.Failed;
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException or Win32Exception or TaskCanceledException)
        {
            _logger.Error($"The update to {update.Version} failed: {e.Message}");
            return Outcome.Failed;
        }
    }
}
