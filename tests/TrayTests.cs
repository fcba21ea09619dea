/*
 * Checks, for every AgentStatus value, the colour of its tray icon at pixel (16, 16) and the words
 * that describe it.
 */
using System.Drawing;
using Dravodex.Core.Agent;
using Dravodex.Tray;

namespace Dravodex.Tests;

public class TrayTests
{
    [Fact]
    public void Each_status_has_the_tray_colour_and_words_it_is_shown_with()
    {
        var green = Color.FromArgb(170, 216, 22);
        var amber = Color.FromArgb(224, 160, 48);
        var red = Color.FromArgb(217, 64, 64);
        var slate = Color.FromArgb(154, 164, 174);

        // Enum.GetValues lists members in order of their values, so a new status fails this test
        // until it is added here with its colour and text.
        Assert.Equal(
            [
                (AgentStatus.Stopped, slate, "Not running"),
                (AgentStatus.Connecting, slate, "Connecting…"),
                (AgentStatus.Connected, green, "Ready to print"),
                (AgentStatus.Degraded, amber, "Printing — reconnecting"),
                (AgentStatus.RealtimeUnavailable, amber, "Printing — checked every 15 seconds"),
                (AgentStatus.CredentialRejected, red, "Access removed — set this computer up again"),
                (AgentStatus.UpdateRequired, red, "Update needed — this computer has stopped printing"),
            ],
            Enum.GetValues(typeof(AgentStatus)).Cast<AgentStatus>().Select(s =>
            {
                // The bitmap is disposed once its pixel is read. FromArgb(ToArgb()) drops any
                // named-colour identity, so equality compares the ARGB values alone.
                using var icon = StatusIcon.For(s).ToBitmap();
                return (s, Color.FromArgb(icon.GetPixel(16, 16).ToArgb()), StatusIcon.Describe(s));
            }));
    }
}
