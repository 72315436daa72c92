/*
 * Wraps a single command and its parameters as a one-entry command set named after that command,
 * so one command is sent the same way as a whole set.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.AgentOS.Automation;

public static class CapabilityCommandExecutorExtensions
{
    public static Task<object> SendCommandAsync(
        this ICapabilityCommandExecutor executor,
        string commandName,
        CommandParameterValue[] parameters,
        CancellationToken ct = default) =>
        executor.SendCommandSetAsync(commandName, [new CommandEntry(commandName, parameters)], ct);
}
