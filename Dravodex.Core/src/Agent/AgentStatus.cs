using Dravodex.Core.Protocol;

namespace Dravodex.Core.Agent;

/// <summary>The agent's state as shown to the user.</summary>
public enum AgentStatus
{
    Stopped,
    Connecting,
    Connected,
    Degraded,
    RealtimeUnavailable,
    /// <summary>
    /// Access for this computer was removed, and it must be set up again to reconnect.
    /// </summary>
    CredentialRejected,
    UpdateRequired,
}

/// <summary>Why setting up this computer failed.</summary>
public enum EnrollmentFailure
{
    ServerUrlMalformed,
    ServerUrlInsecure,
    CodeEmpty,
    CodeMalformed,
    CodeRejected,
    MachineIdentityUnavailable,
    Unreachable,
    Server,
}
