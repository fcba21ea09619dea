using System.Collections.Generic;
using System.Drawing;
using Dravodex.Core.Agent;

namespace Dravodex.Tray;

/// <summary>
/// One circle, four colours. The tray icon is the whole interface most days, and a
/// shop owner reads a colour at a glance where a word takes a fiddly second.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class StatusIcon
{
    /// <summary>
    /// Shared by every caller and filled on demand. The lock around each lookup means two threads
    /// can never both draw and store an icon for the same status.
    /// </summary>
    private static readonly Dictionary<AgentStatus, Icon> Cache = new();

    /// <summary>
    /// Hands out the same Icon instance on every call for a status, so callers must not dispose it.
    /// </summary>
    public static Icon For(AgentStatus status)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(status, out var cached)) return cached;

            var icon = Draw(ColourFor(status));
            Cache[status] = icon;
            return icon;
        }
    }

    // Ready / pending / blocked map to green / amber / red; everything else is slate.
    private static Color ColourFor(AgentStatus status) => status switch
    {
        AgentStatus.Connected => Color.FromArgb(170, 216, 22),                                       // green — Ready
        AgentStatus.Degraded or AgentStatus.RealtimeUnavailable => Color.FromArgb(224, 160, 48), // amber — Pending
        AgentStatus.CredentialRejected or AgentStatus.UpdateRequired => Color.FromArgb(217, 64, 64),        // red — Blocked
        _ => Color.FromArgb(154, 164, 174),                                                       // slate — idle or connecting
    };

    /// <summary>
    /// Draws a 20-pixel disc inside a 32×32 transparent bitmap, which leaves a 6-pixel clear margin
    /// on every side. The bitmap can be disposed because GetHicon creates a separate icon handle.
    /// </summary>
    private static Icon Draw(Color colour)
    {
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // A flat disc, no glow.
        using var brush = new SolidBrush(colour);
        graphics.FillEllipse(brush, 6, 6, 20, 20);

        // The icon's handle is never destroyed; the cache keeps it to one per status.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Tooltip and menu text for each status. Any status not listed, Stopped included, reads "Not
    /// running", while ColourFor shows such statuses in slate.
    /// </summary>
    public static string Describe(AgentStatus status) => status switch
    {
        AgentStatus.Connected => "Ready to print",
        AgentStatus.Connecting => "Connecting…",
        AgentStatus.Degraded => "Printing — reconnecting",
        AgentStatus.RealtimeUnavailable => "Printing — checked every 15 seconds",
        AgentStatus.CredentialRejected => "Access removed — set this computer up again",
        AgentStatus.UpdateRequired => "Update needed — this computer has stopped printing",
        _ => "Not running",
    };
}
