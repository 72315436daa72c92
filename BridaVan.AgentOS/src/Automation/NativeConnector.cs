using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using BridaVan.AgentOS.Diagnostics;
using BridaVan.AgentOS.Interop;
using BridaVan.AgentOS.Interop.Marshalling;
using NativeTypes = BridaVan.AgentOS.Interop.NativeTypes;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// A typed-command session over the native AgentOS Connector: connects to
/// the native application, negotiates a session, sends command sets
/// and awaits Result/Error responses correlated by message id.
/// </summary>
public sealed class NativeConnector : ICapabilityCommandExecutor, IAsyncDisposable
{
    /// <summary>
    /// Asynchronous native expression iterator notifications arrive
    /// unsolicited with message id 0.
    /// </summary>
    private const uint NotificationMessageId = 0;

    /// <summary>
    /// Nulled by DestroyConnectorClient during teardown; IsConnected, SendMessageNative and
    /// DisposeAsync test IsNull to avoid touching a destroyed connector.
    /// </summary>
    private NativeTypes.ConnectorHandle m_connector;
    private NativeTypes.BridgeGuid m_sessionGuid;
    private long m_sessionId;
    /// <summary>
    /// Held in a field so the delegate passed to native code cannot be garbage collected while the
    /// callback stays registered.
    /// </summary>
    private readonly NativeApi.MessageCallbackDelegate m_callbackDelegate;
    /// <summary>
    /// Normal handle passed to native code as the callback owner, so OnMessageCallback can recover
    /// this instance. It is freed only in TeardownNative, after the callback is removed.
    /// </summary>
    private readonly GCHandle m_selfHandle;
    /// <summary>
    /// Incremented before use, so the first request gets id 1 and id 0 stays free for
    /// notifications. After wrap-around the id returns to 0.
    /// </summary>
    private uint m_nextMessageId;
    /// <summary>
    /// 0 or 1, set once by CompareExchange so a lost connection raises Disconnected at most once.
    /// </summary>
    private int m_disconnectRaised;
    /// <summary>
    /// 0 or 1, set once by Exchange so TeardownNative runs once across DisposeAsync, the
    /// failed-startup path and the disconnect task.
    /// </summary>
    private int m_tornDown;
    private readonly Thread m_processThread;
    private static readonly TimeSpan s_requestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Request id to waiting caller. Whichever of the response callback, the timeout/cancel
    /// registration or teardown removes an entry first resolves it; the others find nothing and
    /// return.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<object?>> m_pending = new();

    /// <summary>
    /// Native expression iterator notifications are buffered
    /// here — the dispatch callback never blocks — and streamed to async observers.
    /// The channel is unbounded: a never-iterated Expression could otherwise stall
    /// the native connector’s write.
    /// </summary>
    private readonly Channel<NativeTypes.MessageHandle> m_notificationChannel =
        Channel.CreateUnbounded<NativeTypes.MessageHandle>(new UnboundedChannelOptions { SingleReader = false });

    /// <summary>
    /// Each enumeration takes items from the same channel, so several observers split the
    /// notifications between them rather than each seeing all of them.
    /// </summary>
    internal IAsyncEnumerable<NativeTypes.MessageHandle> Notifications { get { return m_notificationChannel.Reader.ReadAllAsync(); } }

    private readonly CancellationTokenSource m_processCts = new();

    /// <summary>Raised once if the connection is lost without a requested shutdown.</summary>
    public event Action<ErrorRecord>? Disconnected;

    /// <summary>
    /// Creates the client connector, registers the message callback and starts the process thread.
    /// </summary>
    private NativeConnector(NativeTypes.ConnectorHandle connector)
    {
        m_connector = connector;
        // The callback must be registered before the process thread starts, or responses could be
        // dispatched with no callback.
        m_selfHandle = GCHandle.Alloc(this);
        m_callbackDelegate = OnMessageCallback;
        NativeApi.ConnectorAddCallback(m_connector, GCHandle.ToIntPtr(m_selfHandle), m_callbackDelegate);

        // Lifetime contract: teardown is deterministic and synchronous —
        // DisposeAsync (and the failed-startup path inside ConnectAsync) call
        // TeardownNative, which stops this thread before
        // the connector is destroyed.
        m_processThread = new Thread(ProcessLoop)
        {
            IsBackground = true,
            Name = "AgentOS.ConnectorProcess",
        };
        m_processThread.Start();
    }

    /// <summary>Connects to the native application at the given address/port and negotiates a session.</summary>
    public static async Task<NativeConnector> ConnectAsync(
        string address, int port, CancellationToken ct = default)
    {
        using NativeString nativeAddress = new(address);
        // The handle is checked before the constructor runs, so the constructor never sees a null
        // connector.
        NativeTypes.ConnectorHandle handle =
            NativeApi.CreateConnectorClient(nativeAddress.ToBridgeString(), port);
        if (handle.IsNull)
        {
            throw new InvalidOperationException(
                $"{nameof(NativeApi.CreateConnectorClient)} returned a null handle for '{address}:{port}'.");
        }

        NativeConnector connector = new(handle);
        try
        {
            // The session must exist before StartExecution, because every message is stamped with
            // m_sessionGuid, which StartSessionAsync sets.
            await connector.StartSessionAsync(Guid.NewGuid(), ct).ConfigureAwait(false);
            await connector.SendCommandAsync("StartExecution", [], ct).ConfigureAwait(false);
        }
        catch
        {
            // On a failed handshake or cancellation, the thread, the callback and the native
            // connector are released here because the caller never gets the instance to dispose.
            connector.TeardownNative();
            throw;
        }

        return connector;
    }

    /// <summary>
    /// Sends StartSession with the proposed guid and records the session
    /// details from the native application's result.
    /// </summary>
    private async Task StartSessionAsync(Guid proposedGuid, CancellationToken ct)
    {
        // Any other result shape leaves the session id at 0 and the guid at default. Later
        // messages and EndSession then send those values.
        if (await this.SendCommandAsync(
                "StartSession",
                [new CommandParameterValue(proposedGuid)],
                ct).ConfigureAwait(false) is object[] sessionDetails)
        {
            if (sessionDetails.Length > 0 && sessionDetails[0] is long sessionId)
            {
                m_sessionId = sessionId;
            }

            if (sessionDetails.Length > 1 && sessionDetails[1] is Guid sessionGuid)
            {
                m_sessionGuid = NativeTypes.BridgeGuid.FromGuid(sessionGuid);
            }
        }
    }

    /// <summary>True while the underlying native connector is connected.</summary>
    public bool IsConnected =>
        !m_connector.IsNull && NativeApi.ConnectorIsConnected(m_connector) != 0;

    /// <summary>The session guid the native application assigned to this session.</summary>
    public Guid SessionGuid => m_sessionGuid.ToGuid();

    /// <summary>
    /// Sends a set of command names — each paired with its ordered parameter
    /// values and attributes — as one native request and awaits its result.
    /// The returned task completes with the unpacked native Result, fails on a
    /// native Error or a lost connection, fails when the response times out
    /// (30 seconds) and is cancelled when the supplied <paramref name="ct"/>
    /// is cancelled — without ever closing this connection.
    /// </summary>
    /// <param name="messageSetName">name of the message set sent to the native application</param>
    public async Task<object?> SendCommandSetAsync(string messageSetName, IEnumerable<CommandEntry> commands, CancellationToken ct = default)
    {
        // Build each command's parameter properties and keep their builders
        // alive for the whole send: property values may point into native
        // memory (strings, arrays) owned by the builder.
        List<(
            string Name,
            BridgePropertyBuilder Builder,
            NativeTypes.BridgeProperty[] Parameters)> built = [];
        // Builders are created per command and all kept in the list. Each is listed before its
        // Build runs, so if Build throws partway, the finally block disposes it and those before it.
        try
        {
            foreach (CommandEntry command in commands)
            {
                (object? Value, NativeTypes.BridgePropertyAttribute Attribute)[] parameterElements =
                    [.. command.Parameters.Select(p => ((object?)p.Value, ToNativeAttribute(p.Attribute)))];
                BridgePropertyBuilder propertyBuilder = new();
                built.Add((command.Name, propertyBuilder, []));
                built[^1] = (
                    command.Name,
                    propertyBuilder,
                    propertyBuilder.Build(parameterElements));
            }

            List<(string Name, NativeTypes.BridgeProperty[] Parameters)> commandEntries =
                [.. built.Select(b => (b.Name, b.Parameters))];
            return await SendMessageAsync(messageSetName, commandEntries, ct).ConfigureAwait(false);
        }
        finally
        {
            // Disposal waits until SendMessageAsync has finished, whether by result, error,
            // timeout or cancel. By then the native message built from these parameters has been
            // destroyed.
            foreach ((_, BridgePropertyBuilder builder, _) in built)
            {
                builder.Dispose();
            }
        }
    }

    /// <summary>Converts a parameter attribute to the native equivalent. They must be aligned.</summary>
    private static NativeTypes.BridgePropertyAttribute ToNativeAttribute(CommandParameterAttribute attribute)
    {
        // Relies on an implicit conversion between the two attribute types, so their members must
        // stay in step.
        return attribute;
    }

    /// <summary>
    /// Sends one request message with the given command names (raw
    /// parameters) and awaits its result. Correlation, timeout/cancel
    /// handling and the liveness contract match
    /// <see cref="SendCommandSetAsync"/>.
    /// </summary>
    private async Task<object?> SendMessageAsync(
        string setName,
        IReadOnlyList<(string Name, NativeTypes.BridgeProperty[] Parameters)> commands,
        CancellationToken ct)
    {
        // Ids must be unique only among calls that are pending at the same time. Correlation uses
        // this id in both directions.
        uint messageId = Interlocked.Increment(ref m_nextMessageId);
        TaskCompletionSource<object?> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the send, so a response that arrives on the process thread before
        // SendMessageNative returns still finds its entry.
        m_pending[messageId] = completion;

        using CancellationTokenSource timeoutCts =
            CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single linked token carries both causes. The callback tells them apart by checking the
        // caller's ct: if it is set, the call is cancelled; otherwise the call fails with a
        // timeout.
        timeoutCts.CancelAfter(s_requestTimeout);
        await using CancellationTokenRegistration ctReg = timeoutCts.Token.Register(() =>
        {
            // Resolve the call and forget it: native answers that arrive
            // later are ignored when the callback finds no pending entry.
            // A caller cancellation cancels the call; an elapsed timeout fails it.
            if (!m_pending.TryRemove(messageId, out TaskCompletionSource<object?>? pendingMessage))
            {
                return;
            }

            if (ct.IsCancellationRequested)
            {
                pendingMessage.TrySetCanceled(ct);
            }
            else
            {
                pendingMessage.TrySetException(new RequestTimedOutException(
                    $"Command set '{setName}' (id={messageId}) timed out after " +
                    $"{s_requestTimeout.TotalSeconds:0} seconds with no response."));
            }
        });

        try
        {
            // A throw here, such as a missing connector or a failed build, propagates directly.
            // The finally block still removes the pending entry.
            SendMessageNative(messageId, setName, commands);
            return await completion.Task.ConfigureAwait(false);
        }
        finally
        {
            // The entry may already have been removed by the callback or the timeout; TryRemove
            // tolerates that.
            m_pending.TryRemove(messageId, out _);
        }
    }

    /// <summary>
    /// Packs and sends one message. Throws if the connection is gone or the
    /// message cannot be built; the connection is never closed.
    /// </summary>
    private void SendMessageNative(
        uint id,
        string setName,
        IReadOnlyList<(string Name, NativeTypes.BridgeProperty[] Parameters)> commands)
    {
        // True once teardown has destroyed the connector, for example after a disconnect.
        if (m_connector.IsNull)
        {
            throw new ConnectionLostException(
                $"Cannot send '{setName}' (id={id}): the connection to the native application is gone.");
        }

        using NativeString nativeSetName = new(setName);
        // The message carries the session guid. Before StartSession completes, that guid is still
        // the default value.
        NativeTypes.MessageHandle message =
            NativeApi.CreateMessage(m_sessionGuid, id, nativeSetName.ToBridgeString());
        if (message.IsNull)
        {
            throw new InvalidOperationException($"{nameof(NativeApi.CreateMessage)} returned null for '{setName}'.");
        }

        try
        {
            foreach ((string name, NativeTypes.BridgeProperty[] parameters) in commands)
            {
                using NativeString nativeCommandName = new(name);
                // A return value of 0 means failure. The finally block destroys the partly built
                // message.
                if (NativeApi.MessageAddCommand(
                        message,
                        nativeCommandName.ToBridgeString(),
                        parameters,
                        (uint)parameters.Length) == 0)
                {
                    throw new InvalidOperationException(
                        $"{nameof(NativeApi.MessageAddCommand)} failed for command '{name}' in '{setName}'.");
                }
            }

            NativeApi.ConnectorSendMessage(m_connector, message);
            Logging.WriteRequest(id, commands);
        }
        finally
        {
            // Destroyed right after the send, so the native side must have finished with the
            // message by the time ConnectorSendMessage returns.
            NativeApi.DestroyMessage(ref message);
        }
    }

    /// <summary>
    /// Native dispatch callback: resolves the owning connector from the
    /// registered handle and hands the message to <see cref="DispatchInbound"/>.
    /// </summary>
    private static void OnMessageCallback(nint owner, NativeTypes.MessageHandle messageHandle)
    {
        // Valid only while m_selfHandle is allocated; teardown removes the callback before freeing
        // it.
        GCHandle handle = GCHandle.FromIntPtr(owner);
        NativeConnector connector = (NativeConnector)handle.Target!;
        connector.DispatchInbound(messageHandle);
    }

    /// <summary>
    /// Decodes an inbound message: a Result response completes its pending
    /// task with the unpacked result; an Error response fails its pending
    /// task with the unpacked error text. Responses without a pending call
    /// are dropped; native expression notifications stream to observers.
    /// </summary>
    private void DispatchInbound(NativeTypes.MessageHandle msg)
    {
        NativeApi.MessageGetType(msg, out int rawType);
        NativeApi.MessageGetId(msg, out uint id);
        NativeApi.MessageGetState(msg, out int rawState);
        NativeTypes.MessageType type = (NativeTypes.MessageType)rawType;
        NativeTypes.MessageState state = (NativeTypes.MessageState)rawState;

        if (type == NativeTypes.MessageType.Response)
        {
            if (state == NativeTypes.MessageState.Result)
            {
                // A late answer, after a timeout, cancel or teardown, finds no entry and is
                // dropped without reading its result.
                if (!m_pending.TryRemove(id, out TaskCompletionSource<object?>? completion))
                {
                    return;
                }

                // Snapshot the bridge result before the Result message is
                // destroyed — the value's pointers borrow its storage.
                NativeTypes.BridgeValue result = default;
                NativeApi.MessageGetResult(msg, ref result);
                // The snapshot copies strings, bytes and arrays into managed memory. Its pointers
                // must not be used after this callback returns.
                object? snapshot = SnapshotValue(result);
                Logging.WriteResponse(id, NativeTypes.MessageState.Result, snapshot);
                completion.TrySetResult(snapshot);
                return;
            }

            if (state == NativeTypes.MessageState.Error)
            {
                if (!m_pending.TryRemove(id, out TaskCompletionSource<object?>? completion))
                {
                    return;
                }

                NativeTypes.BridgeValue error = default;
                NativeApi.MessageGetResult(msg, ref error);
                object? failure = SnapshotValue(error);
                Logging.WriteResponse(id, NativeTypes.MessageState.Error, failure);

                // An empty string is treated like null, so the message has no trailing colon.
                // Other values use ToString().
                string? failureText = failure switch
                {
                    string s when !string.IsNullOrEmpty(s) => s,
                    null => null,
                    _ => failure.ToString() ?? string.Empty,
                };
                string detail = string.IsNullOrEmpty(failureText)
                    ? $"Command failed (id={id})."
                    : $"Command failed (id={id}): {failureText}";
                completion.TrySetException(new InvalidOperationException(detail));
                return;
            }
        }

        // Notifications are handed to TryWrite without blocking the native
        // connector thread, even when nobody is iterating the notifications.
        if (type == NativeTypes.MessageType.Notification)
        {
            // The raw handle is queued without being snapshotted. Consumers must read it in a
            // state where it is still valid. If the writer is already completed by teardown,
            // TryWrite drops it.
            m_notificationChannel.Writer.TryWrite(msg);
        }
    }

    /// <summary>Snapshots one value from a bridge property as a plain .NET value.</summary>
    internal static object? SnapshotValue(NativeTypes.BridgeProperty p)
    {
        return SnapshotValue(new NativeTypes.BridgeValue { Value = p.Value, Type = p.Type });
    }

    /// <summary>Snapshots one value from a bridge value as a plain .NET value.</summary>
    private static object? SnapshotValue(NativeTypes.BridgeValue v)
    {
        return v.Type switch
        {
            NativeTypes.BridgeValueType.Int64 => v.Value.I64,
            NativeTypes.BridgeValueType.Float64 => v.Value.F64,
            NativeTypes.BridgeValueType.Guid => v.Value.Guid.ToGuid(),
            NativeTypes.BridgeValueType.String => ReadBridgeString(v.Value.String),
            NativeTypes.BridgeValueType.Bytes => ReadBridgeBytes(v.Value.Bytes),
            NativeTypes.BridgeValueType.Array or NativeTypes.BridgeValueType.TypedArray =>
                SnapshotArray(v.Value.Array),
            _ => null, // NotSet and any unknown type
        };
    }

    /// <summary>
    /// Snapshots a bridge array into a plain array — otherwise its retrieval
    /// is limited to the callback scope.
    /// </summary>
    private static object?[] SnapshotArray(NativeTypes.BridgeArray arr)
    {
        object?[] values = new object?[arr.Count];
        NativeTypes.BridgeValue item = default;
        // arr.Count is uint. Array indexing with it works, but counts above int.MaxValue would
        // fail on allocation.
        for (uint i = 0; i < arr.Count; i++)
        {
            NativeApi.ArrayGetItemAt(arr, i, ref item);
            values[i] = SnapshotValue(item);
        }

        return values;
    }

    private static string ReadBridgeString(NativeTypes.BridgeString bs)
    {
        // A null pointer and a zero length both give an empty string, so the two cases cannot be
        // told apart after snapshotting.
        if (bs.Pointer == nint.Zero || bs.Length == 0)
        {
            return string.Empty;
        }

        byte[] bytes = new byte[bs.Length];
        // Length is cast to int, so lengths above int.MaxValue overflow. Bytes are decoded as
        // UTF-8.
        Marshal.Copy(bs.Pointer, bytes, 0, (int)bs.Length);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static byte[] ReadBridgeBytes(NativeTypes.BridgeBytes b)
    {
        if (b.Pointer == nint.Zero || b.Count == 0)
        {
            return [];
        }

        byte[] bytes = new byte[b.Count];
        Marshal.Copy(b.Pointer, bytes, 0, (int)b.Count);
        return bytes;
    }

    /// <summary>
    /// Drives the native connector until teardown, polling with a short
    /// sleep. A connection loss observed while running (without a requested
    /// shutdown) becomes one Disconnected event; responses are still
    /// dispatched through the message callback.
    /// </summary>
    private void ProcessLoop()
    {
        CancellationToken ct = m_processCts.Token;
        // Starting from the current state, so a connector that was never connected does not report
        // a loss on the first poll.
        bool wasConnected = !m_connector.IsNull && NativeApi.ConnectorIsConnected(m_connector) != 0;
        while (!ct.IsCancellationRequested)
        {
            bool nowConnected;
            try
            {
                // Native processing is what invokes OnMessageCallback, so responses are dispatched
                // on this thread.
                NativeApi.ConnectorProcess(m_connector);
                nowConnected =
                    !m_connector.IsNull && NativeApi.ConnectorIsConnected(m_connector) != 0;
            }
            catch (Exception exception)
            {
                // Leaving the loop ends the thread. Teardown then runs on a worker task and can
                // join this thread.
                RaiseUnexpectedDisconnect(new ConnectionLostException(
                    "The native connector process loop threw an unexpected exception.", exception));
                break;
            }

            // The cancellation check keeps a requested shutdown from being reported as an
            // unexpected loss.
            if (wasConnected && !nowConnected && !ct.IsCancellationRequested)
            {
                RaiseUnexpectedDisconnect(new ConnectionLostException(
                    "Lost connection to the native application."));
                return;
            }

            wasConnected = nowConnected;
            // A 1 ms sleep bounds CPU use. It also means the loop notices cancellation within
            // about one iteration.
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Handles a connection loss exactly once, whatever paths observe it:
    /// the teardown and the Disconnected event run on a worker task so the
    /// process thread can be joined.
    /// </summary>
    private void RaiseUnexpectedDisconnect(ConnectionLostException exception)
    {
        if (Interlocked.CompareExchange(ref m_disconnectRaised, 1, 0) != 0)
        {
            return;
        }

        // Runs off the process thread, because TeardownNative joins that thread and would
        // otherwise wait on itself until the join timeout.
        Task.Run(() =>
        {
            CompleteUnexpectedDisconnect(exception);
        });
    }

    /// <summary>
    /// Fails every pending call with the given connection-lost exception and
    /// then raises Disconnected.
    /// </summary>
    private void CompleteUnexpectedDisconnect(ConnectionLostException exception)
    {
        // Pending calls fail with the connection-lost exception before subscribers are told. If
        // DisposeAsync already tore down, those calls were cancelled instead.
        TeardownNative(exception);
        Disconnected?.Invoke(new ErrorRecord(
            "Lost connection to the native application.", exception.Message, exception));
    }

    /// <summary>
    /// Requests a graceful shutdown: StopExecution, EndSession, then teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // After an unexpected disconnect the connector is already destroyed, so sending
        // StopExecution would throw.
        if (m_connector.IsNull)
        {
            TeardownNative();
            return;
        }

        try
        {
            // Each step can take up to the 30 s request timeout. A failure skips EndSession but
            // still tears down.
            await this.SendCommandAsync("StopExecution", [], CancellationToken.None).ConfigureAwait(false);

            await this.SendCommandAsync(
                "EndSession",
                [new CommandParameterValue(m_sessionGuid.ToGuid()), new CommandParameterValue(m_sessionId)],
                CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            TeardownNative();
        }
    }

    /// <summary>Stops all background work and destroys the native connector and callback registration.</summary>
    private void TeardownNative(Exception? pendingFailureException = null)
    {
        if (Interlocked.Exchange(ref m_tornDown, 1) != 0)
        {
            return;
        }

        // The thread stops before the connector is destroyed, so ConnectorProcess never runs on a
        // freed handle, provided the join finishes within 2 s.
        m_processCts.Cancel();
        // Join for deterministic teardown: after this, no thread can still
        // be inside processing (bounded by the join timeout).
        m_processThread.Join(TimeSpan.FromSeconds(2));
        // Disposed after the join, so the loop no longer reads the token.
        m_processCts.Dispose();
        // Completing the writer ends the Notifications enumerations after the buffered items are
        // read.
        m_notificationChannel.Writer.TryComplete();

        if (!m_connector.IsNull)
        {
            // The callback is removed before the handle is freed, so the native side cannot call
            // back with a dangling owner.
            NativeApi.ConnectorRemoveCallback(m_connector, GCHandle.ToIntPtr(m_selfHandle));
            NativeApi.DestroyConnectorClient(ref m_connector);
        }

        m_selfHandle.Free();

        // Resolve every call still waiting: callers learn through failure,
        // never by blocking forever.
        foreach (TaskCompletionSource<object?> pendingMessage in m_pending.Values)
        {
            // A graceful dispose cancels leftover calls; a disconnect fails them with the cause.
            if (pendingFailureException is not null)
            {
                pendingMessage.TrySetException(pendingFailureException);
            }
            else
            {
                pendingMessage.TrySetCanceled();
            }
        }
        m_pending.Clear();
    }
}
