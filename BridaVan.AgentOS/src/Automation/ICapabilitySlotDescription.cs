/*
 * Describes a named slot by the capability classes it admits and a count.
 */
namespace BridaVan.AgentOS.Automation;

public interface ICapabilitySlotDescription
{
    string Name { get; }
    string Guid { get; }
    ulong Id { get; }
    string HelpText { get; }
    CapabilityClass[] AllowCapabilityClasses { get; }
    int AllowedCount { get; }
}
