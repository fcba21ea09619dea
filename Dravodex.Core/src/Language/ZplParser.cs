namespace Dravodex.Core.Language;

/// <summary>
/// Pure lexical analysis of ZPL text — no I/O, so it is testable and safe to use on
/// untrusted payloads.
/// </summary>
public static class ZplParser
{
    /// <summary>
    /// Scans ZPL text for command structure: ^XA..^XZ label pairs, ~ control
    /// commands, and content that appears outside any label.
    /// </summary>
    public static Analysis Analyse(string text)
    {
        var labels = 0;
        var control = new List<string>();
        var depth = 0;
        var sawTextOutsideLabel = false;
        int? quantity = null; // last ^PQ inside a label — informational only

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];

            if (c == '^')
            {
                var name = CommandName(text, i);
                if (name == "XA")
                {
                    depth++;
                }
                else if (name == "XZ")
                {
                    if (depth > 0)
                    {
                        depth--;
                        labels++;
                    }
                }
                else if (name == "PQ" && depth > 0)
                {
                    quantity = FirstNumber(text, i + 3);
                }

                i += name.Length; // land on the command's last letter; loop step moves past it
            }
            else if (c == '~')
            {
                // A tilde control command is recorded by name; a lone tilde counts as stray text.
                var name = CommandName(text, i);
                if (name.Length > 0)
                {
                    control.Add("~" + name);
                    i += name.Length;
                }
                else
                {
                    sawTextOutsideLabel = true;
                }
            }
            else if (depth == 0 && !char.IsWhiteSpace(c))
            {
                sawTextOutsideLabel = true;
            }
        }

        return new Analysis(
            LabelCount: labels,
            ControlCommands: control,
            HasUnterminatedLabel: depth > 0,
            HasStrayText: sawTextOutsideLabel,
            DeclaredQuantity: quantity);
    }

    /// <summary>Up to two letters following a command introducer, e.g. "PQ" for "^PQ1" at index 0.</summary>
    internal static string CommandName(string text, int index)
    {
        Span<char> letters = stackalloc char[2];
        var found = 0;

        for (var i = index + 1; i < text.Length && found < 2 && char.IsLetter(text[i]); i++)
        {
            letters[found++] = char.ToUpperInvariant(text[i]);
        }

        return letters[..found].ToString();
    }

    /// <summary>The integer starting at the given position, if any and if it fits an int.</summary>
    internal static int? FirstNumber(string text, int index)
    {
        var end = index;

        while (end < text.Length && char.IsDigit(text[end]))
        {
            end++;
        }

        return int.TryParse(text.Substring(index, end - index), out var number) ? number : null;
    }

    /// <summary>
    /// The outcome of lexically scanning a ZPL payload. Pure data, no behaviour —
    /// <see cref="ZplDriver.Prepare"/> reads it for validation and copy expansion.
    /// </summary>
    /// <param name="LabelCount">Number of complete ^XA...^XZ labels in the payload.</param>
    /// <param name="ControlCommands">Tilde control commands, in order.</param>
    /// <param name="HasUnterminatedLabel">A ^XA was never closed by a ^XZ.</param>
    /// <param name="HasStrayText">Content appeared outside any ^XA...^XZ label.</param>
    /// <param name="DeclaredQuantity">Last ^PQ inside a label — informational only.</param>
    public readonly record struct Analysis(
        int LabelCount,
        IReadOnlyList<string> ControlCommands,
        bool HasUnterminatedLabel,
        bool HasStrayText,
        int? DeclaredQuantity)
    {
        /// <summary>True when there is neither label nor control command to print.</summary>
        public bool IsEmpty => LabelCount == 0 && ControlCommands.Count == 0;

        /// <summary>True when the payload is whole labels, safe to repeat as a unit.</summary>
        public bool IsRepeatable => LabelCount > 0;
    }
}
