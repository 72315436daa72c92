/*
 * Identity and control flags of a target, with the capabilities it holds and its slot descriptions
 * grouped by slot.
 */
namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Only Desktop passes the setup import; every other value, Undefined included, returns a Failed
/// outcome before any target is added.
/// </summary>
public enum TargetClass
{
    Undefined = 0x00,
    Desktop = 0x01,

    // Agent OS companion. Setup import rejects it.
    Companion = 0x02,

    // Agent OS remote — connected remotely. Setup import rejects it.
    Remote = 0x03,
}
public enum TargetOperatingSystem
{
    Undefined = 0x00,
    Windows = 0x01,
    MacOS = 0x02,
    Linux = 0x03,
    iOS = 0x04,
    Android = 0x05,
}

public interface ITargetDescription
{
    string FullQualifiedDomainName { get; }

    string Label { get; }

    ulong Id { get; }

    /// <summary>
    /// The setup import compares this as a parsed System.Guid, so differences in letter case still
    /// match, while unparsable text never matches.
    /// </summary>
    string Guid { get; }

    TargetClass Class { get; }
    TargetOperatingSystem OperatingSystem { get; }

    bool IsRemoteControllable { get; }
    bool IsCompanionControllable { get; }
    bool IsLocalControllable { get; }

    bool IsBackgroundControllable { get; }

    bool IsSingleton { get; }
    IReadOnlyList<ICapabilityDescription> Capabilities { get; }

    IReadOnlyDictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>> CapabilityDescriptionsBySlot
    { get;  }
}
