// Stand-in for the AgentOS application (see stubs/README.md): the wire format it shares with the
// native connector stand-in in stubs/native.
using System.Text;

namespace BridaVan.AgentOS.StandIn;

/// <summary>One framed message: a request with its commands, or a response with its result.</summary>
public sealed record WireMessage(Guid Session, uint Id, int Type, int State, string SetName,
    IReadOnlyList<(string Name, object?[] Parameters)> Commands, object? Result)
{
    public const int Request = 1, Response = 2;
    public const int Done = 1, Failed = 2;
}

/// <summary>Little-endian frames: u32 length, then the message; values are tagged (see stubs/README.md).</summary>
public static class Wire
{
    private const byte NotSet = 0, Int64 = 1, Float64 = 2, GuidTag = 3, StringTag = 4, BytesTag = 5, ArrayTag = 6, TypedArray = 7;

    public static async Task<WireMessage?> ReadAsync(Stream stream, CancellationToken ct)
    {
        byte[] header = new byte[4];
        if (!await FillAsync(stream, header, ct)) return null;
        byte[] body = new byte[BitConverter.ToUInt32(header)];
        if (!await FillAsync(stream, body, ct)) return null;
        using BinaryReader r = new(new MemoryStream(body), Encoding.UTF8);
        Guid session = new(r.ReadBytes(16));
        uint id = r.ReadUInt32();
        int type = r.ReadInt32(), state = r.ReadInt32();
        string setName = ReadText(r);
        List<(string, object?[])> commands = [];
        for (uint i = r.ReadUInt32(); i > 0; i--)
        {
            string name = ReadText(r);
            object?[] parameters = new object?[r.ReadUInt32()];
            for (int j = 0; j < parameters.Length; j++)
            {
                r.ReadInt32(); // the parameter's attribute: no stand-in command reads it
                parameters[j] = ReadValue(r);
            }
            commands.Add((name, parameters));
        }
        return new WireMessage(session, id, type, state, setName, commands, ReadValue(r));
    }

    public static byte[] Frame(WireMessage m)
    {
        MemoryStream buffer = new();
        using (BinaryWriter w = new(buffer, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(0u);
            w.Write(m.Session.ToByteArray());
            w.Write(m.Id);
            w.Write(m.Type);
            w.Write(m.State);
            WriteText(w, Encoding.UTF8.GetBytes(m.SetName));
            w.Write((uint)m.Commands.Count);
            foreach ((string name, object?[] parameters) in m.Commands)
            {
                WriteText(w, Encoding.UTF8.GetBytes(name));
                w.Write((uint)parameters.Length);
                foreach (object? p in parameters)
                {
                    w.Write(1);
                    WriteValue(w, p);
                }
            }
            WriteValue(w, m.Result);
        }
        byte[] frame = buffer.ToArray();
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), (uint)(frame.Length - 4));
        return frame;
    }

    private static async Task<bool> FillAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        for (int read = 0; read < buffer.Length;)
        {
            int n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private static string ReadText(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32()));

    private static void WriteText(BinaryWriter w, byte[] bytes)
    {
        w.Write((uint)bytes.Length);
        w.Write(bytes);
    }

    private static object? ReadValue(BinaryReader r)
    {
        byte tag = r.ReadByte();
        switch (tag)
        {
            case Int64: return r.ReadInt64();
            case Float64: return r.ReadDouble();
            case GuidTag: return new Guid(r.ReadBytes(16));
            case StringTag: return ReadText(r);
            case BytesTag: return r.ReadBytes((int)r.ReadUInt32());
            case ArrayTag or TypedArray:
                object?[] items = new object?[r.ReadUInt32()];
                for (int i = 0; i < items.Length; i++) items[i] = ReadValue(r);
                return items;
            default: return null;
        }
    }

    private static void WriteValue(BinaryWriter w, object? value)
    {
        switch (value)
        {
            case null: w.Write(NotSet); break;
            case long l: w.Write(Int64); w.Write(l); break;
            case int i: w.Write(Int64); w.Write((long)i); break;
            case double d: w.Write(Float64); w.Write(d); break;
            case Guid g: w.Write(GuidTag); w.Write(g.ToByteArray()); break;
            case string s: w.Write(StringTag); WriteText(w, Encoding.UTF8.GetBytes(s)); break;
            case byte[] b: w.Write(BytesTag); WriteText(w, b); break;
            case System.Collections.IEnumerable items:
                List<object?> list = items.Cast<object?>().ToList();
                w.Write(ArrayTag);
                w.Write((uint)list.Count);
                foreach (object? item in list) WriteValue(w, item);
                break;
            default: throw new NotSupportedException(value.GetType().Name);
        }
    }
}
