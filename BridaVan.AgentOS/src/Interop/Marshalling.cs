/*
 * Copies .NET values into unmanaged memory in the layouts the native bridge reads. NativeString
 * holds one UTF-8 string. BridgePropertyBuilder turns value and attribute pairs into
 * BridgeProperty structs and owns every buffer that their strings and byte arrays point into. The
 * structs both return only borrow those pointers, so the owner must not be disposed until the
 * native call that receives them has returned.
 */
using System.Runtime.InteropServices;
using System.Text;
using BridaVan.AgentOS.Interop.NativeTypes;

namespace BridaVan.AgentOS.Interop.Marshalling;

/// <summary>A UTF-8 copy of a string in unmanaged memory, freed on Dispose.</summary>
internal sealed class NativeString : IDisposable
{
    private nint m_pointer;
    private readonly int m_length;

    public NativeString(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        m_length = bytes.Length;
        // At least one byte is allocated, so an empty string still gets its own allocation, with
        // Length 0.
        m_pointer = Marshal.AllocHGlobal(Math.Max(1, m_length));
        Marshal.Copy(bytes, 0, m_pointer, m_length);
    }

    public BridgeString ToBridgeString() => new() { Pointer = m_pointer, Length = (ulong)m_length };

    public void Dispose()
    {
        Marshal.FreeHGlobal(m_pointer);
        // Zeroing the pointer makes a second Dispose free nothing. A BridgeString taken before
        // Dispose still holds the old pointer.
        m_pointer = nint.Zero;
    }
}

/// <summary>
/// Builds bridge properties from .NET values (null, long, double, Guid, string, byte[]); the unmanaged
/// memory that strings and bytes point into lives until Dispose.
/// </summary>
internal sealed class BridgePropertyBuilder : IDisposable
{
    private readonly List<nint> m_allocations = [];

    /// <summary>
    /// Properties keep the order of the elements, and each value's runtime type picks the union
    /// member that is set. Only long maps to Int64, so an int value throws NotSupportedException.
    /// Buffers allocated for earlier elements before such a throw stay in m_allocations and are
    /// freed on Dispose.
    /// </summary>
    public BridgeProperty[] Build((object? Value, BridgePropertyAttribute Attribute)[] elements)
    {
        BridgeProperty[] properties = new BridgeProperty[elements.Length];
        for (int i = 0; i < elements.Length; i++)
        {
            properties[i].Attribute = elements[i].Attribute;
            switch (elements[i].Value)
            {
                case null:
                    properties[i].Type = BridgeValueType.NotSet;
                    break;
                case long l:
                    properties[i].Type = BridgeValueType.Int64;
                    properties[i].Value.I64 = l;
                    break;
                case double d:
                    properties[i].Type = BridgeValueType.Float64;
                    properties[i].Value.F64 = d;
                    break;
                case Guid g:
                    properties[i].Type = BridgeValueType.Guid;
                    properties[i].Value.Guid = BridgeGuid.FromGuid(g);
                    break;
                // Length counts UTF-8 bytes, not characters: "é" gives Length 2.
                case string s:
                    properties[i].Type = BridgeValueType.String;
                    byte[] text = Encoding.UTF8.GetBytes(s);
                    properties[i].Value.String = new BridgeString { Pointer = Copy(text), Length = (ulong)text.Length };
                    break;
                case byte[] b:
                    properties[i].Type = BridgeValueType.Bytes;
                    properties[i].Value.Bytes = new BridgeBytes { Pointer = Copy(b), Count = (ulong)b.Length };
                    break;
                default:
                    throw new NotSupportedException(
                        $"Parameter values of type '{elements[i].Value!.GetType().Name}' cannot be sent; use long, double, Guid, string or byte[].");
            }
        }

        return properties;
    }

    /// <summary>
    /// The pointer is recorded before copying, so Dispose frees it even if the copy fails. An empty
    /// array still gets one byte, with Count 0.
    /// </summary>
    private nint Copy(byte[] bytes)
    {
        nint pointer = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
        m_allocations.Add(pointer);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    public void Dispose()
    {
        foreach (nint pointer in m_allocations)
        {
            Marshal.FreeHGlobal(pointer);
        }
        m_allocations.Clear();
    }
}
