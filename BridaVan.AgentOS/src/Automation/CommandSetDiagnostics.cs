using System.Collections.Generic;
using System.Linq;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Quick checks on a command set without building an invocation tree:
/// whether every command-parameter is bound, and a full per-parameter
/// breakdown for UIs that want more than a bool (see <see cref="GetReport"/>).
/// </summary>
public static class CommandSetDiagnostics
{
    /// <summary>
    /// <c>true</c> if every invocation in the command set binds a value to
    /// every one of its command's parameters.
    /// </summary>
    public static bool IsInvocable(this ICommandSet commandSet)
    {
        // An empty command set, or one whose commands take no parameters, counts as invocable.
        foreach (var invocation in commandSet.Invocations)
        {
            foreach (var commandParameter in invocation.Command.ParameterDescriptions.Values)
            {
                // Bindings are looked up by the command-parameter's name, so a binding stored
                // under any other key leaves it unbound.
                if (!invocation.ParameterBindings.ContainsKey(commandParameter.Name))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// A per-parameter breakdown for UIs that need more than
    /// <see cref="IsInvocable"/>'s single bool: which invocations still
    /// have at least one unbound command-parameter, and which of the
    /// command set's own parameters are unused by any invocation.
    /// </summary>
    public static CommandSetReport GetReport(this ICommandSet commandSet)
    {
        var unboundCommandParameters = new List<UnboundCommandParameter>();
        // Set parameters are matched by Guid rather than by reference, so two description objects
        // sharing a Guid count as one parameter.
        var usedParameterGuids = new HashSet<string>();

        foreach (var invocation in commandSet.Invocations)
        {
            foreach (var commandParameter in invocation.Command.ParameterDescriptions.Values)
            {
                // A set parameter bound only to names the command does not declare is never
                // visited here, so it is reported as unused.
                if (invocation.ParameterBindings.TryGetValue(commandParameter.Name, out var boundSetParameter))
                {
                    usedParameterGuids.Add(boundSetParameter.Guid);
                }
                else
                {
                    unboundCommandParameters.Add(new UnboundCommandParameter(invocation, commandParameter));
                }
            }
        }

        var unusedSetParameters = new List<ICommandSetParameterDescription>();
        foreach (var setParameter in commandSet.Parameters)
        {
            if (!usedParameterGuids.Contains(setParameter.Guid))
            {
                unusedSetParameters.Add(setParameter);
            }
        }

        // The report's invocable flag follows the same rule as IsInvocable: no unbound
        // command-parameter anywhere.
        return new CommandSetReport(unboundCommandParameters.Count == 0, unboundCommandParameters, unusedSetParameters);
    }

    /// <summary>
    /// From a list of command names, returns those not offered by any of
    /// <paramref name="installedCapabilities"/>, each name once.
    /// </summary>
    public static IReadOnlyList<string> GetMissingCommands(
        IEnumerable<string> commandNames,
        IEnumerable<ICapabilityDescription> installedCapabilities)
    {
        // A name counts as available when any installed capability's lookup has it as a key;
        // Distinct keeps each missing name once, in first-seen order.
        var availableCommands = PredefinedCommandSetBuilder.BuildCommandLookup(installedCapabilities);
        return commandNames
            .Where(name => !availableCommands.ContainsKey(name))
            .Distinct()
            .ToList()
            .AsReadOnly();
    }
}
