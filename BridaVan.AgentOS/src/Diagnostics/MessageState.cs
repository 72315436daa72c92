namespace BridaVan.AgentOS.Diagnostics;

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
