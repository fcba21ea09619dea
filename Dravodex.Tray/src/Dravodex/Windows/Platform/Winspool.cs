using System.Runtime.InteropServices;

namespace Dravodex.Windows.Platform;

/// <summary>The Windows print spooler's entry points that Dravodex calls.</summary>
internal static class Winspool
{
    /// <summary>
    /// Local printers plus the network printers this user is connected to.
    /// </summary>
    public const int PrinterEnumLocal = 0x2;
    public const int PrinterEnumConnections = 0x4;

    /// <summary>
    /// Field order and types must match PRINTER_INFO_2 exactly. Strings marshal as pointers, so
    /// each field's offset depends on those before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterInfo2
    {
        public string? ServerName;
        public string PrinterName;
        public string? ShareName;
        public string? PortName;
        public string? DriverName;
        public string? Comment;
        public string? Location;
        public IntPtr DevMode;
        public string? SepFile;
        public string? PrintProcessor;
        public string? Datatype;
        public string? Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    /// <summary>
    /// Must match DOC_INFO_1's order: document name, output file, datatype.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string Datatype;
    }

    /// <summary>
    /// Unicode selects the W entry points. SetLastError keeps the error code for
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    /// <summary>
    /// Returns the spooler's job id, or 0 on failure.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr printer);
}
