using System.ComponentModel;
using System.Runtime.InteropServices;
using Dravodex.Core.Agent;
using Dravodex.Core.Protocol;
using Dravodex.Core.Transport;

namespace Dravodex.Windows.Platform;

/// <summary>A job's printer_key names one of the spooler's printers; a key that names none resolves to nothing.</summary>
public sealed class SpoolerTransportResolver : ITransportResolver
{
    private readonly IPrinterSource _printers;

    public SpoolerTransportResolver(IPrinterSource printers)
    {
        _printers = printers;
    }

    /// <summary>
    /// Enumerates the printers afresh on each call. The null! returns null through a non-nullable
    /// type when no key matches.
    /// </summary>
    public IPrinterTransport Resolve(string printerKey, int copies = 1)
        => _printers.Enumerate().FirstOrDefault(p => p.Key == printerKey) is { } printer
            ? new SpoolerTransport(printer.Name)
            : null!;
}

/// <summary>Sends prepared bytes to a spooler printer as one RAW document.</summary>
public sealed class SpoolerTransport : IPrinterTransport
{
    private readonly string _printerName;

    public SpoolerTransport(string printerName)
    {
        _printerName = printerName;
    }

    /// <summary>
    /// Only opens and closes a handle. True means the spooler knows the name, not that the printer
    /// can print.
    /// </summary>
    public Task<bool> ProbeAsync(CancellationToken ct = default)
    {
        if (!Winspool.OpenPrinter(_printerName, out var handle, IntPtr.Zero))
            return Task.FromResult(false);
        Winspool.ClosePrinter(handle);
        return Task.FromResult(true);
    }

    /// <summary>
    /// The winspool calls block, so they run on the thread pool. ct only stops the work from
    /// starting.
    /// </summary>
    public Task<int> WriteAsync(byte[] data, string jobTitle, CancellationToken ct = default)
        => Task.Run(() => Write(data, jobTitle), ct);

    private int Write(byte[] data, string jobTitle)
    {
        if (!Winspool.OpenPrinter(_printerName, out var handle, IntPtr.Zero))
            throw Failed("open");
        try
        {
            // RAW hands the bytes to the printer unchanged, so they must already be in the
            // printer's own language.
            var document = new Winspool.DocInfo1 { DocName = jobTitle, Datatype = "RAW" };
            if (Winspool.StartDocPrinter(handle, 1, ref document) == 0)
                throw Failed("start a document on");
            try
            {
                if (!Winspool.StartPagePrinter(handle))
                    throw Failed("start a page on");
                // A short write counts as a failure.
                if (!Winspool.WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                    throw Failed("write to");
                Winspool.EndPagePrinter(handle);
                return written;
            }
            finally
            {
                // Runs even after a failed page or write, so the document does not stay open in
                // the spooler.
                Winspool.EndDocPrinter(handle);
            }
        }
        finally
        {
            Winspool.ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Built inside the throw, before any finally block calls the spooler again, so the last error
    /// still belongs to the failed call.
    /// </summary>
    private JobFailedException Failed(string what)
        => new(JobErrorCode.PrinterError, $"Could not {what} {_printerName}: {new Win32Exception(Marshal.GetLastWin32Error()).Message}");
}
