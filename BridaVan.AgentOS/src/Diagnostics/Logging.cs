/*
 * Turns bridge requests and responses into MessageLogEntry records for one optional handler held
 * in a static field. With no handler set, both write methods return before formatting anything.
 * Requests join each command's name and snapshotted argument values, while responses map the
 * native state and format the result snapshot.
 */
using BridaVan.AgentOS.Interop.NativeTypes;

namespace BridaVan.AgentOS.Diagnostics;

/// <summary>
/// Provides utility methods for logging.
/// </summary>
public static class Logging
{
    /// <summary>
    /// The single handler shared by all callers; SetMessageLogHandler replaces it and
    /// UnsetMessageLogHandler clears it.
    /// </summary>
    static IMessageLogHandler? s_messageLog;

    internal static void WriteRequest(uint id, IReadOnlyList<(string Name, BridgeProperty[] Properties)> commands)
    {
        if (s_messageLog == null) return;

        // For example, command A with no properties and command B with values 1 and 2 give "A();
        // B(1, 2)".
        var content = string.Join("; ", commands.Select(c => FormatCommand(c.Name, c.Properties)));
        // Request entries are logged with state Done whatever the later outcome.
        s_messageLog.Log(new MessageLogEntry(id, MessageType.Request, MessageState.Done, content));
    }

    internal static void WriteResponse(uint id, Interop.NativeTypes.MessageState status, object? resultSnapshot)
    {
        if (s_messageLog == null)
        {
            return;
        }

        s_messageLog.Log(new MessageLogEntry(
            id,
            MessageType.Response,
            ToLogState(status),
            FormatRawValue(resultSnapshot)));
    }

    /// <summary>
    /// Any native state other than Done, Failed or Queued becomes Undefined.
    /// </summary>
    static MessageState ToLogState(Interop.NativeTypes.MessageState state) => state switch
    {
        Interop.NativeTypes.MessageState.Done => MessageState.Done,
        Interop.NativeTypes.MessageState.Failed => MessageState.Failed,
        Interop.NativeTypes.MessageState.Queued => MessageState.Queued,
        _ => MessageState.Undefined
    };

    public static void SetMessageLogHandler(IMessageLogHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        s_messageLog = handler;
    }

    public static void UnsetMessageLogHandler() => s_messageLog = null;

    // --- Commands (Request) ---

    static string FormatCommand(string commandName, BridgeProperty[] props)
    {
        if (props.Length == 0) return commandName + "()";

        // Each property is snapshotted first, so nested object arrays are formatted recursively
        // and byte arrays show only their length.
        var args = string.Join(", ", props.Select(p => FormatRawValue(BridaVan.AgentOS.Automation.NativeConnector.SnapshotValue(p))));
        return commandName + "(" + args + ")";
    }

    static string FormatRawValue(object? value) => value switch
    {
        null => "(null)",
        byte[] bytes => $"byte[{bytes.Length}]",
        object[] arr => "[" + string.Join(", ", arr.Select(FormatRawValue)) + "]",
        _ => value.ToString() ?? "(null)"
    };
}
