using Dravodex.Core.Protocol;

namespace Dravodex.Core.Language;

/// <summary>
/// A per-language driver: takes a job's raw payload and produces the exact bytes
/// the printer expects.
/// </summary>
public interface ILabelLanguageDriver
{
    /// <summary>The printer language this driver prepares bytes for.</summary>
    PrinterLanguage Language { get; }

    /// <summary>
    /// Prepare <paramref name="data"/> to be transmitted <paramref name="copies"/> time(s).
    /// </summary>
    byte[] Prepare(byte[] data, int copies);

    /// <summary>Self-contained bytes for a minimal test label, or null if translation failed / unsupported.</summary>
    byte[]? TestLabel(string printerName, string timestamp);
}
