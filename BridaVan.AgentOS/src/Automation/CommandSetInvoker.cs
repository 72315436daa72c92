/*
 * Turns a command set into a flat list of command entries and sends the whole list at once under
 * the set's name. There is one entry per invocation, in the set's order. Each entry holds the
 * values for its command's parameters, sorted by parameter index. Each value is found in two
 * steps: the parameter's name gives the set parameter bound to it, and that set parameter is then
 * looked up in the caller's value dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Flattens an <see cref="ICommandSet"/>'s invocation tree into a linear
/// <see cref="CommandEntry"/> list and sends it through
/// <see cref="ICapabilityCommandExecutor.SendCommandSetAsync"/>.
/// </summary>
internal static class CommandSetInvoker
{
    public static async Task<object> InvokeAsync(
        this ICommandSet commandSet,
        IReadOnlyDictionary<ICommandSetParameterDescription, CommandParameterValue> parameterValues,
        ICapabilityCommandExecutor executor,
        CancellationToken ct = default)
    {
        var commands = new List<CommandEntry>();
        foreach (var invocation in commandSet.Invocations)
        {
            // Sorting by Index makes the value array positional. For example, parameters with
            // indexes 1 and 0 give the array [value for index 0, value for index 1].
            var orderedCommandParameters = invocation.Command.ParameterDescriptions.Values.OrderBy(p => p.Index);
            var entryParameters = new List<CommandParameterValue>();
            foreach (var commandParameter in orderedCommandParameters)
            {
                if (!invocation.ParameterBindings.TryGetValue(commandParameter.Name, out var boundSetParameter))
                {
                    // The list is sent only after the loop ends, so this throw, or the one below,
                    // stops anything at all from being sent.
                    throw new System.InvalidOperationException(
                        $"Command parameter '{commandParameter.Name}' on '{invocation.Command.Name}' has no binding.");
                }

                // The key here is the bound set parameter object itself. The caller's dictionary
                // must therefore hold keys that are equal to the bound parameters under that
                // dictionary's comparer.
                if (!parameterValues.TryGetValue(boundSetParameter, out var value))
                {
                    throw new System.InvalidOperationException(
                        $"No value provided for set parameter '{boundSetParameter.Name}'.");
                }

                entryParameters.Add(value);
            }

            commands.Add(new CommandEntry(invocation.Command.Name, entryParameters.ToArray()));
        }

        // Entry parameters are copied to arrays above, so later changes to the working lists
        // cannot affect what is sent.
        return await executor.SendCommandSetAsync(commandSet.Name, commands, ct).ConfigureAwait(false);
    }
}
