using Dravodex.Core.Protocol;

namespace Dravodex.Core.Language;

/// <summary>The driver for each printer language this agent can prepare.</summary>
public static class LabelLanguageDrivers
{
    /// <summary>Null for a language no driver prepares.</summary>
    public static ILabelLanguageDriver? For(PrinterLanguage language) => language switch
    {
        PrinterLanguage.Zpl => new ZplDriver(),
        PrinterLanguage.Tspl2 => new Tspl2Driver(),
        PrinterLanguage.Pdf => new PdfDriver(),
        _ => null,
    };
}
