/*
 * Records one command within a command set and maps each of its parameter names to the set
 * parameter feeding it. Binding the same name again replaces the earlier binding.
 */
using System.Collections.Generic;

namespace BridaVan.AgentOS.Automation;

internal sealed class InvocationDescription : IInvocationDescription
{
    private readonly Dictionary<string, ICommandSetParameterDescription> m_parameterBindings = new();

    internal InvocationDescription(ICommandDescription command)
    {
        Command = command;
    }

    public ICommandDescription Command { get; }

    public IReadOnlyDictionary<string, ICommandSetParameterDescription> ParameterBindings => m_parameterBindings;

    public void Bind(ICommandParameterDescription commandParameter, ICommandSetParameterDescription setParameter)
    {
        m_parameterBindings[commandParameter.Name] = setParameter;
    }
}
