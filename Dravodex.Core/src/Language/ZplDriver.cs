using System.Text;
using Dravodex.Core.Protocol;

namespace Dravodex.Core.Language;

/// <summary>
/// ZPL II, for Zebra and the printers that emulate it.
/// </summary>
public sealed class ZplDriver : ILabelLanguageDriver
{
    public PrinterLanguage Language => PrinterLanguage.Zpl;

    public byte[] Prepare(byte[] data, int copies)
    {
        // Strict UTF-8: a payload that is not valid UTF-8 is refused.
        var text = DecodeUtf8(data, "ZPL").Trim();
        // Checked after trimming, so a payload of only whitespace counts as empty.
        if (text.Length == 0)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "ZPL payload is empty");
        }

        if (copies < 1)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "copies must be at least 1");
        }

        var analysis = ZplParser.Analyse(text);

        // Checked in this order, so an empty payload is reported before an unclosed label or stray
        // text.
        if (analysis.IsEmpty)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "No ZPL commands found — expected a ^XA…^XZ label or a ~ control command");
        }

        if (analysis.HasUnterminatedLabel)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "A ^XA label was never closed with ^XZ, so the printer would wait forever");
        }

        if (analysis.HasStrayText)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "Text found outside any ^XA…^XZ label — is this really ZPL?");
        }

        // The trimmed text is re-encoded, so leading and trailing whitespace from the received
        // bytes is never sent.
        return Encoding.UTF8.GetBytes(Repeated(text, copies, analysis));
    }

    /// <summary>
    /// Repeats the payload once per copy, but only when it contains whole ^XA...^XZ
    /// labels; a payload of control commands alone is sent once.
    /// </summary>
    internal static string Repeated(string payload, int copies, ZplParser.Analysis analysis)
    {
        // One copy, or a payload with no whole label, is sent once; the trailing newline is added
        // either way.
        if (copies <= 1 || !analysis.IsRepeatable)
        {
            return payload + "\n";
        }

        // With copies 3, "^XA^XZ" becomes "^XA^XZ\n^XA^XZ\n^XA^XZ\n".
        return string.Concat(Enumerable.Repeat(payload + "\n", copies));
    }

    /// <summary>
    /// A test label with a heading, the printer's name and the time, so two test
    /// prints can never look like one.
    /// </summary>
    public byte[] TestLabel(string printerName, string timestamp)
    {
        // Field text is escaped so it cannot start a command of its own.
        var name = Escape(printerName);
        var stamp = Escape(timestamp);

        var label =
            $"^XA\r\n" +
            $"^FO30,30^A0N,36,36^FDDravodex test^FS\r\n" +
            $"^FO30,80^A0N,24,24^FD{name}^FS\r\n" +
            $"^FO30,120^A0N,24,24^FD{stamp}^FS\r\n" +
            $"^XZ";

        return Encoding.UTF8.GetBytes(label);
    }

    /// <summary>
    /// '^' and '~' start commands in ZPL, so they are removed from field data along
    /// with line breaks.
    /// </summary>
    internal static string Escape(string value)
    {
        return new string(value.Where(c => c != '^' && c != '~' && c != '\n' && c != '\r').ToArray());
    }

    /// <summary>
    /// Strict UTF-8 decode, no BOM. Anything that is not valid UTF-8 is refused rather
    /// than silently repaired — a corrupt payload is a bug to surface, not to print.
    /// </summary>
    internal static string DecodeUtf8(byte[] data, string languageName)
    {
        try
        {
            // throwOnInvalidBytes makes a bad sequence throw instead of becoming a replacement
            // character.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, $"{languageName} payload is not valid UTF-8");
        }
    }
}
