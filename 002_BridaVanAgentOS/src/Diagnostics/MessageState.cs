namespace BridaVan.AgentOS.Diagnostics;

// ── Message state ─────────────────────────────────────────────────────────────

/// <summary>Lifecycle state of an I/O service message.</summary>
public enum MessageState
{
    /// <summary>
    /// Failed is 0, so a default-initialized state reads as Failed, not Undefined.
    /// </summary>
    Failed = 0x00,
    Done = 0x01,
    Queued = 0x02,
    Undefined = 0x03,
}

// ── IMessageLogHandler ────────────────────────────────────────────────────────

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
