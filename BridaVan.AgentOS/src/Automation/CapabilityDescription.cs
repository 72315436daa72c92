namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Semantic class of a capability — what kind of functionality it provides.
/// </summary>
public enum CapabilityClass : long
{
    /// <summary>
    /// Undefined (0) is what imported capabilities are created with, and it is the no-filter
    /// default for GetCapabilities.
    /// </summary>
    Undefined = 0x00,
    Video     = 0x01,  // screen capture
    Input     = 0x02,  // keyboard / mouse events
    Audio     = 0x03,  // audio capture, speakers
    Storage   = 0x04,  // file system
    Configuration = 0x05,  // settings
    System    = 0x06,  // OS control (reboot, shutdown)
    Transform = 0x07,  // conversion / encode / decode
    Debug     = 0x08,  // logging, tracing
}

/// <summary>
/// Undefined is the no-filter default in GetCapabilities.
/// </summary>
public enum CapabilitySlot : long
{
    Undefined = 0x00,
    Input     = 0x01,
}

public enum CapabilityState : long
{
    Undefined = 0x00,
    Ready     = 0x01,
    Configure = 0x02,
    Disabled  = 0x03,
}

/// <summary>
/// Setup import identifies a capability by Guid, not by Id, because Ids are assigned by each
/// agentOS.
/// </summary>
public interface ICapabilityDescription
{
    // ── Core identity ────────────────────────────────────────────────────────
    string Label { get; }
    ulong Id { get; }
    string Guid { get; }
    string HelpText { get; }

    // ── Configuration ────────────────────────────────────────────────────────
    IReadOnlyDictionary<int, ICapabilityParameterDescription> ConfigurationParameters { get; }

    // ── Commands (name → description, no executable delegate) ────────────────
    IReadOnlyDictionary<string, ICommandDescription> Commands { get; }
}

/// <summary>A value a capability is configured with.</summary>
public interface ICapabilityParameterDescription : IValueDescription
{
}
