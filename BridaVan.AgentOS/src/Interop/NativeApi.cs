using System.Runtime.InteropServices;
using BridaVan.AgentOS.Interop.NativeTypes;

namespace BridaVan.AgentOS.Interop;

/// <summary>
/// P/Invoke declarations of the native connector library (libAgentOSConnector).
/// </summary>
internal static class NativeApi
{
    private const string Library = "AgentOSConnector";

    /// <summary>Called from ConnectorProcess for each whole inbound message; the message lives until it returns.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void MessageCallbackDelegate(nint owner, MessageHandle message);

    [DllImport(Library)] internal static extern void FrameworkInitialize();

    /// <summary>Returns a null handle when nothing answers at the address and port.</summary>
    [DllImport(Library)] internal static extern ConnectorHandle CreateConnectorClient(BridgeString address, int port);
    [DllImport(Library)] internal static extern void DestroyConnectorClient(ref ConnectorHandle connector);
    [DllImport(Library)] internal static extern int ConnectorIsConnected(ConnectorHandle connector);
    [DllImport(Library)] internal static extern void ConnectorProcess(ConnectorHandle connector);
    [DllImport(Library)] internal static extern int ConnectorSendMessage(ConnectorHandle connector, MessageHandle message);
    [DllImport(Library)] internal static extern void ConnectorAddCallback(ConnectorHandle connector, nint owner, MessageCallbackDelegate callback);
    [DllImport(Library)] internal static extern void ConnectorRemoveCallback(ConnectorHandle connector, nint owner);

    [DllImport(Library)] internal static extern MessageHandle CreateMessage(BridgeGuid session, uint id, BridgeString setName);
    [DllImport(Library)] internal static extern void DestroyMessage(ref MessageHandle message);
    /// <summary>Copies the parameters; returns 0 on failure.</summary>
    [DllImport(Library)] internal static extern int MessageAddCommand(MessageHandle message, BridgeString name, [In] BridgeProperty[] parameters, uint count);
    [DllImport(Library)] internal static extern void MessageGetType(MessageHandle message, out int type);
    [DllImport(Library)] internal static extern void MessageGetId(MessageHandle message, out uint id);
    [DllImport(Library)] internal static extern void MessageGetState(MessageHandle message, out int state);
    /// <summary>The value borrows the message's storage.</summary>
    [DllImport(Library)] internal static extern void MessageGetResult(MessageHandle message, ref BridgeValue result);
    [DllImport(Library)] internal static extern void ArrayGetItemAt(BridgeArray array, uint index, ref BridgeValue item);
}
