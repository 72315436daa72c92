namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Enough to send a command set to a live capability and await its result or error.
/// </summary>
public interface ICapabilityCommandExecutor : IAsyncDisposable
{
    bool IsConnected { get; }
    event Action<ErrorRecord>? Disconnected;
    /// <summary>
    /// Sends the commands as one named set. The result comes back untyped as an object.
    /// </summary>
    Task<object> SendCommandSetAsync(
        string messageSetName,
        IEnumerable<CommandEntry> commands,
        CancellationToken ct = default);
}
