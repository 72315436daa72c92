using System.Runtime.InteropServices;
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Interop.NativeTypes;

/// <summary>Opaque handle of a native connector client.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct ConnectorHandle
{
    public nint Handle;

    public readonly bool IsNull => Handle == nint.Zero;
}

/// <summary>Opaque handle of a native message.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct MessageHandle
{
    public nint Handle;

    public readonly bool IsNull => Handle == nint.Zero;
}

/// <summary>A GUID as 16 bytes in <see cref="Guid.ToByteArray()"/> order.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BridgeGuid
{
    public ulong Low;
    public ulong High;

    public static BridgeGuid FromGuid(Guid guid)
    {
        BridgeGuid result = default;
        guid.TryWriteBytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref result, 1)));
        return result;
    }

    public readonly Guid ToGuid()
    {
        BridgeGuid copy = this;
        return new Guid(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)));
    }
}

/// <summary>UTF-8 text, not zero-terminated.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BridgeString
{
    public nint Pointer;
    public ulong Length;
}

[StructLayout(LayoutKind.Sequential)]
public struct BridgeBytes
{
    public nint Pointer;
    public ulong Count;
}

/// <summary>Items are read one by one with NativeApi.ArrayGetItemAt.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BridgeArray
{
    public nint Items;
    public uint Count;
}

public enum BridgeValueType
{
    NotSet = 0,
    Int64 = 1,
    Float64 = 2,
    Guid = 3,
    String = 4,
    Bytes = 5,
    Array = 6,
    TypedArray = 7,
}

/// <summary>The payload of a value; <see cref="BridgeValue.Type"/> says which member is set.</summary>
[StructLayout(LayoutKind.Explicit)]
public struct BridgeValueData
{
    [FieldOffset(0)] public long I64;
    [FieldOffset(0)] public double F64;
    [FieldOffset(0)] public BridgeGuid Guid;
    [FieldOffset(0)] public BridgeString String;
    [FieldOffset(0)] public BridgeBytes Bytes;
    [FieldOffset(0)] public BridgeArray Array;
}

[StructLayout(LayoutKind.Sequential)]
public struct BridgeValue
{
    public BridgeValueType Type;
    public BridgeValueData Value;
}

/// <summary>The native counterpart of <see cref="CommandParameterAttribute"/>, with the same flag values.</summary>
[StructLayout(LayoutKind.Sequential)]
public readonly struct BridgePropertyAttribute
{
    public readonly int Value;

    public BridgePropertyAttribute(int value) => Value = value;

    public static implicit operator BridgePropertyAttribute(CommandParameterAttribute attribute) => new((int)attribute);
}

/// <summary>A command parameter: a value with its attribute.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BridgeProperty
{
    public BridgeValueType Type;
    public BridgePropertyAttribute Attribute;
    public BridgeValueData Value;
}

public enum MessageType
{
    Undefined = 0,
    Request = 1,
    Response = 2,
    Notification = 3,
}

/// <summary>Result and Error are the names a response carries for Done and Failed.</summary>
public enum MessageState
{
    Queued = 0,
    Done = 1,
    Failed = 2,
    Result = Done,
    Error = Failed,
}
