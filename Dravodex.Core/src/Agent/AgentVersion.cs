namespace Dravodex.Core.Agent;

public static class AgentVersion
{
    /// <summary>This agent's version, as sent to the server.</summary>
    public const string Current = "1.0.0";
}
