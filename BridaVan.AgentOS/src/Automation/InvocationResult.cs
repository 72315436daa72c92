using System.Collections.Generic;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// The outcome of invoking a command set: its final return value, plus
/// the commands that were run.
/// </summary>
public sealed class InvocationResult
{
    /// <summary>
    /// Lists are stored as given, not copied.
    /// </summary>
    internal InvocationResult(
        object value,
        IReadOnlyList<ICommandDescription> invokedCommands)
    {
        Value = value;
        InvokedCommands = invokedCommands;
    }

    public object Value { get; }

    /// <summary>
    /// The commands that were actually sent, in order.
    /// </summary>
    public IReadOnlyList<ICommandDescription> InvokedCommands { get; }
}
