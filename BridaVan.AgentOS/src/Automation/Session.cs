using BridaVan.AgentOS.Api;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// The library's entry to a connected AgentOS application: its targets, and a handle on each.
/// </summary>
public sealed class Session : IAsyncDisposable
{
    private readonly ICapabilityCommandExecutor m_executor;

    public Session(ICapabilityCommandExecutor executor)
    {
        m_executor = executor;
    }

    /// <summary>Connects to the AgentOS application over the native connector.</summary>
    public static async Task<Session> ConnectAsync(string address, int port, CancellationToken ct = default) =>
        new(await NativeConnector.ConnectAsync(address, port, ct).ConfigureAwait(false));

    public bool IsConnected => m_executor.IsConnected;

    /// <summary>Raised once when the connection is lost without a requested shutdown.</summary>
    public event Action<ErrorRecord>? Disconnected
    {
        add => m_executor.Disconnected += value;
        remove => m_executor.Disconnected -= value;
    }

    /// <summary>All targets with their capabilities, commands and resolved value types.</summary>
    public async Task<IReadOnlyList<ITargetDescription>> GetAllTargetDescriptions(CancellationToken ct = default)
    {
        IReadOnlyList<ITargetDescription> targets = await DynamicCapabilityLoader.LoadAsync(m_executor, ct).ConfigureAwait(false);
        await DynamicCapabilityLoader.FetchAllUnknownTypeDescriptionsAsync(targets, m_executor, ct).ConfigureAwait(false);
        return targets;
    }

    public ITarget GetTarget(ITargetDescription description) => new Target(this, m_executor, description);

    /// <summary>
    /// Adds the target and returns the description the application now holds for it, found by GUID.
    /// </summary>
    public async Task<ITargetDescription> TryAddTargetAsync(ITargetDescription description, CancellationToken ct = default)
    {
        await m_executor.SendCommandAsync(
            "AutomationTargetAdd",
            [
                new CommandParameterValue(description.FullQualifiedDomainName),
                new CommandParameterValue(description.Guid),
                new CommandParameterValue((long)description.Class),
                new CommandParameterValue((long)description.OperatingSystem),
            ],
            ct).ConfigureAwait(false);

        IReadOnlyList<ITargetDescription> targets = await GetAllTargetDescriptions(ct).ConfigureAwait(false);
        return targets.FirstOrDefault(t => SameGuid(t.Guid, description.Guid))
               ?? throw new InvalidOperationException(
                   $"Target '{description.FullQualifiedDomainName}' ({description.Guid}) is not listed after it was added.");
    }

    public Task RemoveTargetAsync(ITargetDescription description, CancellationToken ct = default) =>
        m_executor.SendCommandAsync(
            "AutomationTargetRemove", [new CommandParameterValue((long)description.Id)], ct);

    /// <summary>GUIDs compare by value when both parse, else as text ignoring case.</summary>
    internal static bool SameGuid(string a, string b) =>
        Guid.TryParse(a, out Guid left) && Guid.TryParse(b, out Guid right)
            ? left == right
            : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public ValueTask DisposeAsync() => m_executor.DisposeAsync();
}
