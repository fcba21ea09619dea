namespace Dravodex.Core.Transport;

/// <summary>
/// Destination-agnostic physical transport. A transport delivers one prepared payload to
/// exactly one host.
/// </summary>
public interface IPrinterTransport
{
    /// <summary>
    /// Write the prepared payload and return the exact byte count delivered.
    /// </summary>
    Task<int> WriteAsync(byte[] data, string jobTitle, CancellationToken ct = default);

    /// <summary>Cheap reachability check.</summary>
    Task<bool> ProbeAsync(CancellationToken ct = default);
}
