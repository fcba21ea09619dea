using System.Text;
using Dravodex.Core.Protocol;

namespace Dravodex.Core.Language;

/// <summary>
/// Accepts PDF as-is: the payload is checked for the PDF header and passed through
/// unchanged, once per copy.
/// </summary>
public sealed class PdfDriver : ILabelLanguageDriver
{
    // "%PDF-" — every PDF starts with this, including PDF/A and anything a modern renderer produced.
    private static readonly byte[] PdfMagic = "%PDF-"u8.ToArray();

    public PrinterLanguage Language => PrinterLanguage.Pdf;

    public byte[] Prepare(byte[] data, int copies)
    {
        if (copies < 1)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "copies must be at least 1");
        }

        if (data.Length == 0)
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "PDF payload is empty");
        }

        if (!data.AsSpan().StartsWith(PdfMagic))
        {
            throw new JobFailedException(JobErrorCode.PayloadInvalid, "Payload is not a PDF (expected it to start with %PDF-)");
        }

        // Copies are sent as the whole document repeated once per copy.
        return Enumerable.Repeat(data, copies).SelectMany(b => b).ToArray();
    }

    /// <summary>
    /// A fixed one-page PDF test label.
    /// </summary>
    public byte[] TestLabel(string printerName, string timestamp)
    {
        // Hand-written PDF 1.4 with an uncompressed content stream: no PDF library needed.
        var body = "%PDF-1.4\r\n" +
            "1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\r\n" +
            "2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\r\n" +
            "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 226 226]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>endobj\r\n" +
            "4 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\r\n" +
            "5 0 obj<</Length 82>>stream\r\n" +
            "BT /F1 18 Tf 24 130 Td (Dravodex) Tj ET\r\n" +
            "BT /F1 10 Tf 24 108 Td (Test label) Tj ET\r\n" +
            "endstream\r\nendobj\r\n" +
            "trailer<</Root 1 0 R>>\r\n%%EOF";
        return Encoding.UTF8.GetBytes(body);
    }
}
