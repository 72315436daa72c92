/*
 * Builds a command set in memory: named set parameters, variables and command invocations are
 * appended to lists in call order and exposed read-only. All three Add methods complete
 * synchronously and do not consult the cancellation token. With auto-binding, AddCommand creates
 * one fresh set parameter per command parameter, named and typed like it, and binds the two, even
 * when a set parameter of that name already exists.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.AgentOS.Automation;

public sealed class CommandSet : ICommandSet
{
    private readonly string m_name;
    /// <summary>
    /// AddParameter and auto-bound parameters share this counter, so indexes are unique and
    /// ascending across both. AddParameter("x") gets 0, then a command with two parameters adds 1
    /// and 2.
    /// </summary>
    private int m_nextParameterIndex;

    private readonly List<ICommandSetParameterDescription> m_parameters = new();
    private readonly List<ICommandSetVariableDescription> m_variables = new();
    private readonly List<IInvocationDescription> m_invocations = new();

    public CommandSet(string name)
    {
        m_name = name;
    }

    public string Name => m_name;

    public IReadOnlyList<ICommandSetParameterDescription> Parameters => m_parameters;

    public IReadOnlyList<ICommandSetVariableDescription> Variables => m_variables;

    public IReadOnlyList<IInvocationDescription> Invocations => m_invocations;

    public Task<ICommandSetParameterDescription> AddParameter(string name, ITypeDescription parameterType,
        CancellationToken ct = default)
    {
        CommandSetParameterDescription parameter = new(name, m_nextParameterIndex++, parameterType);
        m_parameters.Add(parameter);
        return Task.FromResult<ICommandSetParameterDescription>(parameter);
    }

    public Task<IInvocationDescription> AddCommand(ICommandDescription commandDescription, bool autoBindParameters = true,
        CancellationToken ct = default)
    {
        InvocationDescription invocation = new(commandDescription);

        // With autoBindParameters false, the invocation is added with no bindings.
        if (autoBindParameters)
        {
            foreach (ICommandParameterDescription commandParameter in commandDescription.ParameterDescriptions.Values)
            {
                CommandSetParameterDescription setParameter = new(commandParameter.Name, m_nextParameterIndex++,
                    commandParameter.TypeDescription);
                m_parameters.Add(setParameter);
                invocation.Bind(commandParameter, setParameter);
            }
        }

        m_invocations.Add(invocation);
        return Task.FromResult<IInvocationDescription>(invocation);
    }

    public Task<ICommandSetVariableDescription> AddVariable(string name, IValueDescription valueDescription,
        CancellationToken ct = default)
    {
        CommandSetVariableDescription variable = new(name, valueDescription);
        m_variables.Add(variable);
        return Task.FromResult<ICommandSetVariableDescription>(variable);
    }
}
