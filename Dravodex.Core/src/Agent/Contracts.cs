using Dravodex.Core.Protocol;

namespace Dravodex.Core.Agent;

/// <summary>The agent's long-lived credentials and settings. Treat a token as a
/// secret: never log it, put it on a command line, or write it in the clear.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// Null means no token is stored.
    /// </summary>
    string? ReadToken();
    void SaveToken(string token);
    void DeleteToken();
    AgentSettings? ReadSettings();
    void SaveSettings(AgentSettings settings);
    void DeleteSettings();
}

/// <summary>Answers the enumeration question: what printers are connected right now.</summary>
public interface IPrinterSource
{
    /// <summary>Every printer this computer can enumerate.</summary>
    IReadOnlyList<ReportedPrinter> Enumerate();
}

/// <summary>A stable description of this computer, so Dravodex can recognise the same device. Injected via an interface
/// (not a static API) so tests can supply a fixed value.</summary>
public interface IMachineIdentity
{
    /// <summary>
    /// Must stay the same across runs, because a changed value would not be recognised as the same
    /// device.
    /// </summary>
    string StableId { get; }
    string Hostname { get; }
    string OsVersion { get; }
}
