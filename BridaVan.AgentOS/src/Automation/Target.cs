/*
 * Wraps one target description and turns capability and command operations into commands sent
 * through the executor it shares with its session. Add, remove and exchange each send one command
 * that names the target by its numeric id and the capabilities by GUID. Add and exchange then
 * reload the whole target list through the session and look the capability up again, so they
 * return what the application now holds rather than their argument. GetCapabilities always reads
 * the live entry found by id, not the stored description, and so it fails once the target is gone.
 * Invocation either hands off to a command set or sends one command with its values ordered by
 * parameter index.
 */
using BridaVan.AgentOS.Api;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// A target of a <see cref="Session"/>: manages its capabilities and invokes their commands.
/// </summary>
internal sealed class Target : ITarget
{
    /// <summary>
    /// The session is used only to reload the full target list. Session.GetTarget passes its own
    /// executor here, so commands from the session and from its targets go over one connection.
    /// </summary>
    private readonly Session m_session;
    private readonly ICapabilityCommandExecutor m_executor;

    internal Target(Session session, ICapabilityCommandExecutor executor, ITargetDescription description)
    {
        m_session = session;
        m_executor = executor;
        Description = description;
    }

    public ITargetDescription Description { get; }

    /// <summary>
    /// Every target command takes the target id as a long parameter.
    /// </summary>
    private long TargetId => (long)Description.Id;

    /// <summary>
    /// Each call reloads every target, including its type descriptions, and picks this one by Id. A
    /// target that has been removed therefore gives InvalidOperationException. With a class other
    /// than Undefined, capabilities that are not CapabilityDescription are dropped. With Undefined,
    /// every capability is returned.
    /// </summary>
    public async Task<IEnumerable<ICapabilityDescription>> GetCapabilities(
        CapabilityClass capabilityClass = CapabilityClass.Undefined,
        CapabilitySlot capabilitySlot = CapabilitySlot.Undefined,
        CancellationToken ct = default)
    {
        IReadOnlyList<ITargetDescription> targets = await m_session.GetAllTargetDescriptions(ct).ConfigureAwait(false);
        ITargetDescription? live = targets.FirstOrDefault(t => t.Id == Description.Id)
            ?? throw new InvalidOperationException($"Target '{Description.FullQualifiedDomainName}' (id {Description.Id}) no longer exists.");
        return live.Capabilities
            .Where(c => capabilityClass == CapabilityClass.Undefined
                        || (c is CapabilityDescription d && d.CapabilityClassType == capabilityClass))
            .ToList();
    }

    /// <summary>
    /// After the add is sent, the capability is read back by GUID, so the caller gets the entry the
    /// target now lists. If the application does not list it, InvalidOperationException follows.
    /// </summary>
    public async Task<ICapabilityDescription> AddCapabilityAsync(ICapabilityDescription description, CancellationToken ct = default)
    {
        await m_executor.SendCommandAsync(
            "AutomationTargetCapabilityAdd",
            [new CommandParameterValue(TargetId), new CommandParameterValue(description.Guid)],
            ct).ConfigureAwait(false);
        return await FindCapabilityAsync(description, ct).ConfigureAwait(false);
    }

    public Task RemoveCapabilityAsync(ICapabilityDescription description, CancellationToken ct = default) =>
        m_executor.SendCommandAsync(
            "AutomationTargetCapabilityRemove",
            [new CommandParameterValue(TargetId), new CommandParameterValue(description.Guid)],
            ct);

    /// <summary>
    /// One command swaps current for replacement, and the replacement is then read back from the
    /// target.
    /// </summary>
    public async Task<ICapabilityDescription> ExchangeCapabilityAsync(
        ICapabilityDescription current, ICapabilityDescription replacement, CancellationToken ct = default)
    {
        await m_executor.SendCommandAsync(
            "AutomationTargetCapabilityExchange",
            [
                new CommandParameterValue(TargetId),
                new CommandParameterValue(current.Guid),
                new CommandParameterValue(replacement.Guid),
            ],
            ct).ConfigureAwait(false);
        return await FindCapabilityAsync(replacement, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Session.SameGuid matches braced and bare forms of the same GUID when both parse, and
    /// otherwise compares them as text ignoring case.
    /// </summary>
    private async Task<ICapabilityDescription> FindCapabilityAsync(ICapabilityDescription wanted, CancellationToken ct)
    {
        IEnumerable<ICapabilityDescription> capabilities = await GetCapabilities(ct: ct).ConfigureAwait(false);
        return capabilities.FirstOrDefault(c => Session.SameGuid(c.Guid, wanted.Guid))
               ?? throw new InvalidOperationException(
                   $"Capability '{wanted.Label}' ({wanted.Guid}) is not on target '{Description.FullQualifiedDomainName}'.");
    }

    /// <summary>
    /// Asks the application which capabilities can be added to this target. Each entry becomes a
    /// description with its GUID in braced upper-case "B" form, an empty help text and no commands.
    /// That is enough for AddCapabilityAsync, which uses the GUID and the label.
    /// </summary>
    public async Task<IReadOnlyList<ICapabilityDescription>> GetAvailableCapabilityDescriptions(CancellationToken ct = default)
    {
        object raw = await m_executor.SendCommandAsync(
            "GetCapabilityInformation", [new CommandParameterValue(TargetId)], ct).ConfigureAwait(false);
        return CapabilityInformationParsing.Parse(raw)
            .Select(entry => (ICapabilityDescription)new CapabilityDescription(
                entry.Name,
                (ulong)entry.Id,
                entry.Guid.ToString("B").ToUpperInvariant(),
                string.Empty,
                entry.Type,
                new Dictionary<string, ICommandDescription>()))
            .ToList();
    }

    /// <summary>
    /// The command set runs its own commands through this executor. The commands in the result are
    /// taken from its Invocations after the run has finished.
    /// </summary>
    public async Task<InvocationResult> InvokeAsync(
        ICommandSet commandSet,
        IReadOnlyDictionary<ICommandSetParameterDescription, CommandParameterValue> parameterValues,
        CancellationToken ct = default)
    {
        object value = await commandSet.InvokeAsync(parameterValues, m_executor, ct).ConfigureAwait(false);
        return new InvocationResult(value, commandSet.Invocations.Select(i => i.Command).ToList());
    }

    /// <summary>
    /// Values are sent in order of parameter Index, not in dictionary order. For example, Y at
    /// index 1 and X at index 0 are sent as [X, Y]. A parameter missing from parameterValues throws
    /// KeyNotFoundException before anything is sent.
    /// </summary>
    public async Task<InvocationResult> InvokeCommandAsync(
        ICommandDescription commandDescription,
        IReadOnlyDictionary<ICommandParameterDescription, CommandParameterValue> parameterValues,
        CancellationToken ct = default)
    {
        CommandParameterValue[] values = commandDescription.ParameterDescriptions.Values
            .OrderBy(p => p.Index)
            .Select(p => parameterValues[p])
            .ToArray();
        object value = await m_executor.SendCommandAsync(commandDescription.Name, values, ct).ConfigureAwait(false);
        return new InvocationResult(value, [commandDescription]);
    }
}
