/*
 * Theme builds the tray app's fonts, buttons and palette. Heading and Body take the system
 * message-box font's family at a chosen size, and Monospace tries a fixed list of families in
 * order. PrimaryButton starts from Secondary's flat button and recolours it with the palette
 * fields below.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Dravodex.Core.Support;

namespace Dravodex.Tray;

/// <summary>
/// Shared fonts, colours and button styles for the tray app's windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Theme
{
    // Standard spacing between controls.
    public const int Space = 8;

    /// <summary>
    /// Each call returns a new Font that the caller owns and must dispose.
    /// </summary>
    public static Font Heading(float points = 13f) =>
        new(SystemFonts.MessageBoxFont!.FontFamily, points, FontStyle.Bold);

    public static Font Body(float points = 9f) =>
        new(SystemFonts.MessageBoxFont!.FontFamily, points);

    /// <summary>
    /// The first installed of Cascadia Mono, Consolas and Courier New - a missing family
    /// silently falls back, so the name is checked - else the generic monospace family.
    /// </summary>
    public static Font Monospace(float points)
    {
        foreach (var name in new[] { "Cascadia Mono", "Consolas", "Courier New" })
        {
            try
            {
                var candidate = new Font(name, points);
                // A missing family still gives a Font under another name, so only an exact
                // case-insensitive name match counts. If Cascadia Mono is absent, the next try is
                // Consolas.
                if (candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return candidate;
                // Each rejected candidate is disposed, so only the returned font stays alive.
                candidate.Dispose();
            }
            catch (ArgumentException) { /* keep going */ }
        }

        // Reached only when none of the three names matched or could be created.
        return new Font(FontFamily.GenericMonospace, points);
    }

    // --- controls --------------------------------------------------------------
    public static Button PrimaryButton(string text)
    {
        var button = Secondary(text);

        // Green fill, white label.
        button.BackColor = Signal;
        button.ForeColor = Color.White;
        // The border takes the fill colour, so Secondary's 1px Line edge disappears into the
        // green.
        button.FlatAppearance.BorderColor = Signal;
        button.Font = new Font(button.Font, FontStyle.Bold);
        return button;
    }

    public static Button Secondary(string text)
    {
        // 1px hairline edge on the surface colour.
        var button = new Button
        {
            Text = text, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Surface;
        // Inside this class, Text here is the Theme.Text colour field, while Text in the
        // initialiser above is the button's caption.
        button.ForeColor = Text;

        button.Padding = new Padding(12, 6, 12, 6);
        // Only a right margin, so buttons in a row sit Space (8) pixels apart.
        button.Margin = new Padding(0, 0, Space, 0);
        button.Cursor = Cursors.Hand;
        // BackColor is used only once visual-style backgrounds are switched off.
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderColor = Line;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    // --- colours ---------------------------------------------------------------
    public static readonly Color Ground = Color.FromArgb(247, 249, 250);
    public static readonly Color Surface = Color.FromArgb(255, 255, 255);
    public static readonly Color Sunken = Color.FromArgb(240, 243, 245);
    public static readonly Color Text = Color.FromArgb(11, 15, 20);
    public static readonly Color Muted = Color.FromArgb(90, 102, 114);
    public static readonly Color Faint = Color.FromArgb(138, 149, 161);
    public static readonly Color Line = Color.FromArgb(223, 229, 234);
    public static readonly Color Signal = Color.FromArgb(127, 168, 10);
    public static readonly Color Warn = Color.FromArgb(181, 122, 14);
    public static readonly Color Alert = Color.FromArgb(161, 38, 38);
}
