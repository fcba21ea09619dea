namespace Dravodex.Core.Support;

/// <summary>
/// Thin logging seam.
/// </summary>
public interface IAgentLogger
{
    /// <summary>
    /// Implementations receive preformatted text; there is no level filtering here.
    /// </summary>
    void Debug(string message);
    void Info(string message);
    void Error(string message);
}
