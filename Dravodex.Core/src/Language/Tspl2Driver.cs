using System.Text;
using Dravodex.Core.Protocol;

namespace Dravodex.Core.Language;

/// <summary>
/// TSPL2 — TSC's command set for their label printers.
///
/// Also spoken by a number of compatible printers, which generally accept TSPL2
/// unchanged.
/// </summary>
public sealed class Tspl2Driver : ILabelLanguageDriver
{
    public PrinterLanguage Language => PrinterLanguage.Tspl2;

    public byte[] Prepare(byte[] data, int copies)
    {
        // ASCII in practice. Decoded as UTF-8: for plain ASCII commands the bytes are
        // identical, and non-ASCII text is expected as UTF-8.
        var text = ZplDriver.DecodeUtf8(data, "TSPL2").Trim();
        if (text.Length == 0)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "TSPL2 payload is empty");
        }

        if (copies < 1)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "copies must be at least 1");
        }

        // PRINT is what turns the buffered commands into something physical, so a
        // payload without one prints nothing, silently.
        if (!text.Contains("PRINT", StringComparison.OrdinalIgnoreCase))
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "TSPL2 payload has no PRINT command, so nothing would be printed");
        }

        var body = NormaliseLineEndings(text);

        // Copies are sent as the whole payload repeated once per copy.
        return Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(body, copies)));
    }

    /// <summary>
    /// A TSPL2 test label with a heading, the printer's name and the time — so repeat
    /// prints are distinguishable.
    /// </summary>
    public byte[] TestLabel(string printerName, string timestamp)
    {
        // Bitmap fonts 2 and 3 are built into TSPL2 itself, so no font files are needed.
        var name = Escape(printerName);
        var stamp = Escape(timestamp);

        var label = $"SIZE 4,2\r\nGAP 0.12,0\r\nDIRECTION 1\r\nCLS\r\nTEXT 30,30,\"3\",0,1,1,\"Dravodex test\"\r\nTEXT 30,80,\"2\",0,1,1,\"{name}\"\r\nTEXT 30,120,\"2\",0,1,1,\"{stamp}\"\r\nPRINT 1,1";
        return Encoding.UTF8.GetBytes(NormaliseLineEndings(label));
    }

    /// <summary>
    /// CR LF between lines and a trailing CR LF, whatever line endings the payload
    /// arrived with.
    /// </summary>
    internal static string NormaliseLineEndings(string text)
    {
        var unified = text.Replace("\r\n", "\n").Replace('\r', '\n');
        return string.Join("\r\n", unified.Split('\n')) + "\r\n";
    }

    /// <summary>
    /// Double quotes and backslashes terminate or escape quoted arguments in TSPL2,
    /// and line breaks end a command, so they are removed from text placed in a label.
    /// </summary>
    internal static string Escape(string value)
    {
        return new string(value.Where(c => c != '"' && c != '\\' && c != '\n' && c != '\r').ToArray());
    }
}
