/*
 * Exercises the label-language drivers directly. Each driver takes UTF-8 payload bytes and a copy
 * count, and either returns the bytes to send or throws JobFailedException, whose code these tests
 * expect to be PayloadInvalid.
 */
using System.Text;
using Dravodex.Core.Language;
using Dravodex.Core.Protocol;

namespace Dravodex.Tests;

public class DriverTests
{
    private static string Prepare(PrinterLanguage language, string payload, int copies = 1)
        => Encoding.UTF8.GetString(LabelLanguageDrivers.For(language)!.Prepare(Encoding.UTF8.GetBytes(payload), copies));

    private static JobErrorCode Refusal(PrinterLanguage language, byte[] payload, int copies = 1)
        => Assert.Throws<JobFailedException>(() => LabelLanguageDrivers.For(language)!.Prepare(payload, copies)).Error.Code;

    [Theory]
    [InlineData(PrinterLanguage.Zpl)]
    [InlineData(PrinterLanguage.Tspl2)]
    [InlineData(PrinterLanguage.Pdf)]
    public void Each_test_label_passes_its_own_driver(PrinterLanguage language)
    {
        var driver = LabelLanguageDrivers.For(language)!;
        Assert.Equal(language, driver.Language);
        // The printer name holds a quote, a caret and a tilde (the ZPL command prefixes), yet the
        // driver's own test label must still pass.
        driver.Prepare(driver.TestLabel("Zebra \"GK420d\"^~", "2026-12-14 10:00")!, 1);
    }

    [Fact]
    public void Only_zpl_tspl2_and_pdf_have_drivers()
    {
        Assert.Null(LabelLanguageDrivers.For(PrinterLanguage.DymoRaster));
        Assert.Null(LabelLanguageDrivers.For(PrinterLanguage.Unknown));
    }

    [Fact]
    public void Zpl_repeats_whole_labels_per_copy_but_sends_control_commands_once()
    {
        // Surrounding whitespace is trimmed and each copy of the label ends with a newline. The
        // control command ~JA goes out once even with three copies.
        Assert.Equal("^XA^FDa^FS^XZ\n^XA^FDa^FS^XZ\n", Prepare(PrinterLanguage.Zpl, " ^XA^FDa^FS^XZ \n", 2));
        Assert.Equal("~JA\n", Prepare(PrinterLanguage.Zpl, "~JA", 3));
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("^XA^FDa")]
    [InlineData("hello ^XA^XZ")]
    [InlineData("~")]
    [InlineData("^FDa^FS")]
    public void Zpl_refuses_what_a_printer_would_not_print(string payload)
    {
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Zpl, Encoding.UTF8.GetBytes(payload)));
    }

    [Fact]
    public void Zpl_notes_the_declared_quantity_and_refuses_invalid_utf8_and_no_copies()
    {
        Assert.Equal(3, ZplParser.Analyse("^XA^PQ3^XZ").DeclaredQuantity);
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Zpl, [0x5E, 0xFF]));
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Zpl, Encoding.UTF8.GetBytes("^XA^XZ"), copies: 0));
    }

    [Fact]
    public void Tspl2_ends_lines_with_crlf_and_repeats_per_copy()
    {
        // Both the bare LF and the trailing CR become CRLF, and the whole program repeats per
        // copy.
        Assert.Equal("CLS\r\nPRINT 1\r\nCLS\r\nPRINT 1\r\n", Prepare(PrinterLanguage.Tspl2, "CLS\nPRINT 1\r", 2));
        // Unlike the accepted program, this one has no PRINT line, and it is refused.
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Tspl2, Encoding.UTF8.GetBytes("CLS\nTEXT 1,1")));
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Tspl2, Encoding.UTF8.GetBytes(" \n ")));
    }

    [Fact]
    public void Pdf_passes_through_once_per_copy_and_refuses_what_is_not_pdf()
    {
        // Copies are the unchanged bytes joined with no separator. A payload must start with %PDF,
        // so one missing the percent sign or an empty one is refused.
        Assert.Equal("%PDF-1.7 x%PDF-1.7 x", Prepare(PrinterLanguage.Pdf, "%PDF-1.7 x", 2));
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Pdf, Encoding.UTF8.GetBytes("PDF-1.7")));
        Assert.Equal(JobErrorCode.PayloadInvalid, Refusal(PrinterLanguage.Pdf, []));
    }
}
