/*
 * Describes a positional command set input parameter by index and declared type.
 */
namespace BridaVan.AgentOS.Automation;

public interface ICommandSetParameterDescription
{
    string Name { get; }
    ulong Id { get; }
    string Guid { get; }
    int Index { get; }
    ITypeDescription TypeDescription { get; }
}
