namespace Dravodex.Core.Transport;

/// <summary>
/// Resolves the transport for a printer key.
/// </summary>
public interface ITransportResolver
{
    /// <summary>Build the transport for <paramref name="printerKey"/>.</summary>
    IPrinterTransport Resolve(string printerKey, int copies = 1);
}
