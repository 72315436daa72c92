/*
 * Carries the outcome of a command-set check: whether the set can be invoked, which command
 * parameters of which invocations lack a binding, and which set parameters no invocation uses.
 * Both types have internal constructors, so instances are created only within this assembly.
 */
using System.Collections.Generic;

namespace BridaVan.AgentOS.Automation;

public sealed class UnboundCommandParameter
{
    internal UnboundCommandParameter(IInvocationDescription invocation, ICommandParameterDescription commandParameter)
    {
        Invocation = invocation;
        CommandParameter = commandParameter;
    }

    public IInvocationDescription Invocation { get; }

    public ICommandParameterDescription CommandParameter { get; }
}

public sealed class CommandSetReport
{
    internal CommandSetReport(bool isInvocable, IReadOnlyList<UnboundCommandParameter> unboundCommandParameters,
        IReadOnlyList<ICommandSetParameterDescription> unusedSetParameters)
    {
        IsInvocable = isInvocable;
        UnboundCommandParameters = unboundCommandParameters;
        UnusedSetParameters = unusedSetParameters;
    }

    public bool IsInvocable { get; }

    public IReadOnlyList<UnboundCommandParameter> UnboundCommandParameters { get; }

    public IReadOnlyList<ICommandSetParameterDescription> UnusedSetParameters { get; }
}
