namespace BridaVan.AgentOS.Diagnostics;

/// <summary>
/// Implementors handle outgoing and incoming I/O service message log entries.
/// </summary>
public interface IMessageLogHandler
{
    /// <summary>
    /// Called once per message log entry, for both outgoing and incoming messages.
    /// </summary>
    void Log(MessageLogEntry entry);
}
