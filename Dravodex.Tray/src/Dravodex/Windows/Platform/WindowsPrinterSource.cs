using System.ComponentModel;
using System.Runtime.InteropServices;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;

namespace Dravodex.Windows.Platform;

/// <summary>The printers Windows' print spooler knows, each under its own name as its key.</summary>
public sealed class WindowsPrinterSource : IPrinterSource
{
    public IReadOnlyList<ReportedPrinter> Enumerate()
    {
        const int flags = Winspool.PrinterEnumLocal | Winspool.PrinterEnumConnections;
        // The first call only asks for the buffer size. It fails by design, so its result is
        // ignored. needed of 0 means no printers.
        Winspool.EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0)
            return [];

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // If printers are added between the two calls, the buffer is too small and this
            // throws.
            if (!Winspool.EnumPrinters(flags, null, 2, buffer, needed, out _, out var count))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // The buffer begins with count PRINTER_INFO_2 records back to back. The strings they
            // point to lie later in the same buffer.
            var size = Marshal.SizeOf<Winspool.PrinterInfo2>();
            var printers = new List<ReportedPrinter>(count);
            for (var i = 0; i < count; i++)
            {
                // The strings are copied out here, so nothing refers to the buffer after it is
                // freed.
                var info = Marshal.PtrToStructure<Winspool.PrinterInfo2>(buffer + i * size);
                var reason = NotReadyReason(info.Status, info.Attributes);
                // The printer's name is its key, so renaming a printer changes its key.
                printers.Add(new ReportedPrinter
                {
                    Key = info.PrinterName,
                    Name = info.PrinterName,
                    Language = LanguageOf(info.PrinterName + " " + info.DriverName),
                    Status = reason is null ? "online" : "offline",
                    StatusMessage = reason,
                });
            }
            return printers;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>The label language a printer speaks, read from its name and driver.</summary>
    internal static PrinterLanguage LanguageOf(string nameAndDriver)
    {
        // Substring match on the lowercased text. The first group that matches wins, so "Zebra
        // PDF" gives Zpl.
        var text = nameAndDriver.ToLowerInvariant();
        bool Any(params string[] words) => words.Any(text.Contains);

        if (Any("zebra", "zdesigner", "zpl")) return PrinterLanguage.Zpl;
        if (Any("tsc", "xprinter", "tspl")) return PrinterLanguage.Tspl2;
        if (Any("dymo", "labelwriter")) return PrinterLanguage.DymoRaster;
        if (Any("pdf", "postscript", "pcl")) return PrinterLanguage.Pdf;
        return PrinterLanguage.Unknown;
    }

    /// <summary>Why the spooler says a printer can't print now; null when it is ready.</summary>
    internal static string? NotReadyReason(uint status, uint attributes)
    {
        const uint workOffline = 0x400;
        // Checks run in priority order: a printer that is both offline and paused reports
        // "Offline".
        if ((status & 0x80) != 0 || (attributes & workOffline) != 0) return "Offline";
        if ((status & 0x10) != 0) return "Out of paper";
        if ((status & 0x8) != 0) return "Paper jam";
        if ((status & 0x1) != 0) return "Paused";
        if ((status & 0x2) != 0) return "Error";
        if ((status & 0x400000) != 0) return "Door open";
        // Any other nonzero status is shown raw: 0x4 gives "Not ready (status 0x4)".
        return status == 0 ? null : $"Not ready (status 0x{status:X})";
    }
}
