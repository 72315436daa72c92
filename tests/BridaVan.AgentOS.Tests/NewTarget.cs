/*
 * A minimal target description for add calls: the name and Guid come from the caller, the class is
 * Desktop unless another is given, the system is Linux, and there are no capabilities or control
 * flags.
 */
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Tests;

/// <summary>A target to add, as the Targets page's form gives one.</summary>
internal sealed class NewTarget(string name, string guid, TargetClass targetClass = TargetClass.Desktop) : ITargetDescription
{
    public string FullQualifiedDomainName => name;
    public string Label => name;
    /// <summary>
    /// Always 0; tests find the added target by name to get its real Id.
    /// </summary>
    public ulong Id => 0;
    public string Guid => guid;
    public TargetClass Class => targetClass;
    public TargetOperatingSystem OperatingSystem => TargetOperatingSystem.Linux;
    public bool IsRemoteControllable => false;
    public bool IsCompanionControllable => false;
    public bool IsLocalControllable => false;
    public bool IsBackgroundControllable => false;
    public bool IsSingleton => false;
    public IReadOnlyList<ICapabilityDescription> Capabilities => [];
    public IReadOnlyDictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>> CapabilityDescriptionsBySlot =>
        new Dictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>>();
}
