// Stand-in for the AgentOS application (see stubs/README.md): the one in-memory machine it holds,
// its targets and capabilities, and the commands they answer.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BridaVan.AgentOS.StandIn;

/// <summary>A command's failure, answered as an Error response with this message.</summary>
public sealed class CommandException(string message) : Exception(message);

public sealed class Machine
{
    // Type ids: built-in ones as the library knows them, the others described on request.
    public const uint StringType = 117570594, IntegerType = 4163231157, BytesType = 4264256046,
        ImageType = 1056703750, PositionType = 2000000002, CapabilityListType = 2000000003;

    private sealed record Value(string Name, uint TypeId);

    private sealed record Command(string Name, string HelpText, Value[] Parameters, Value[] Results,
        Func<Machine, object?[], object?[]> Run);

    private sealed record Capability(long Id, string Label, string Guid, long Class, string HelpText, Command[] Commands);

    private sealed class TargetState(long id, string name, string guid, long targetClass, long operatingSystem)
    {
        public long Id { get; } = id;
        public string Name { get; } = name;
        public string Guid { get; } = guid;
        public long Class { get; } = targetClass;
        public long OperatingSystem { get; } = operatingSystem;
        public List<(long InstanceId, Capability Capability)> Capabilities { get; } = [];
    }

    private readonly object m_lock = new();
    private readonly List<TargetState> m_targets = [];
    private readonly Capability[] m_catalogue;
    private long m_nextTargetId = 1, m_nextInstanceId = 1;
    private long m_screenWidth = 160, m_screenHeight = 120, m_mouseX, m_mouseY;
    private string m_layout = "en-US", m_clipboard = string.Empty;

    private static Value V(string name, uint typeId) => new(name, typeId);
    private static readonly Value TargetIdParameter = V("AutomationTargetId", IntegerType);

    public Machine()
    {
        m_catalogue =
        [
            new(1, "AutomationTarget", "{A56E1389-03D1-479B-AFB0-6F58330DBD43}", 6, "Lists and manages automation targets.",
            [
                new("AutomationTargetAllGetJson", "All targets as JSON.", [], [V("Json", StringType)], (m, _) => [m.AllTargetsJson()]),
                new("AutomationTargetCapabilityCommandValueTypeAllGetJson", "Describes a value type.", [V("TypeId", IntegerType)],
                    [V("Json", StringType)], (_, p) => [TypeJson((long)p[0]!)]),
                new("GetCapabilityInformation", "Capabilities that can be added to a target.", [TargetIdParameter],
                    [V("Capabilities", CapabilityListType)], (m, p) => [m.AvailableCapabilities((long)p[0]!)]),
                new("AutomationTargetAdd", "Adds a target.",
                    [V("FullQualifiedDomainName", StringType), V("Guid", StringType), V("Class", IntegerType), V("OperatingSystem", IntegerType)],
                    [TargetIdParameter], (m, p) => [m.AddTarget((string)p[0]!, (string)p[1]!, (long)p[2]!, (long)p[3]!)]),
                new("AutomationTargetRemove", "Removes a target.", [TargetIdParameter], [], (m, p) => m.RemoveTarget((long)p[0]!)),
                new("AutomationTargetCapabilityAdd", "Adds a capability to a target.", [TargetIdParameter, V("CapabilityGuid", StringType)],
                    [], (m, p) => m.ChangeCapability((long)p[0]!, null, (string)p[1]!)),
                new("AutomationTargetCapabilityRemove", "Removes a capability from a target.", [TargetIdParameter, V("CapabilityGuid", StringType)],
                    [], (m, p) => m.ChangeCapability((long)p[0]!, (string)p[1]!, null)),
                new("AutomationTargetCapabilityExchange", "Swaps a capability for another.",
                    [TargetIdParameter, V("CapabilityGuid", StringType), V("ReplacementCapabilityGuid", StringType)],
                    [], (m, p) => m.ChangeCapability((long)p[0]!, (string)p[1]!, (string)p[2]!)),
            ]),
            new(2, "Screen", "{3C1F5E2A-8B47-4D09-9A61-2E5B7C4D8F10}", 1, "The target's screen.",
            [
                new("ConfigureScreen", "Sets the screen size.", [TargetIdParameter, V("Width", IntegerType), V("Height", IntegerType)], [],
                    (m, p) => m.ConfigureScreen((long)p[0]!, (long)p[1]!, (long)p[2]!)),
                new("GetScreenSize", "The screen size.", [], [V("Width", IntegerType), V("Height", IntegerType)],
                    (m, _) => [m.m_screenWidth, m.m_screenHeight]),
                new("GetScreenshot", "A BGRA capture of the screen.", [], [V("Image", ImageType)], (m, _) => [m.Screenshot()]),
            ]),
            new(3, "Keyboard", "{7D2A4C6E-1F3B-4A85-B9C7-5E8D0F2A4B61}", 2, "The target's keyboard.",
            [
                new("ConfigureKeyboard", "Sets the keyboard layout.", [TargetIdParameter, V("Layout", StringType)], [],
                    (m, p) => m.ConfigureKeyboard((long)p[0]!, (string)p[1]!)),
                new("GetKeyboardLayout", "The keyboard layout.", [], [V("Layout", StringType)], (m, _) => [m.m_layout]),
                new("TypeText", "Types text; answers the number of characters typed.", [V("Text", StringType)], [V("Count", IntegerType)],
                    (_, p) => [(long)((string)p[0]!).Length]),
            ]),
            new(4, "Mouse", "{9E4B6D8F-2A1C-4B3E-8D5F-7A9C1E3B5D72}", 2, "The target's mouse.",
            [
                new("MoveTo", "Moves the pointer; answers its position.", [V("X", IntegerType), V("Y", IntegerType)], [V("Position", PositionType)],
                    (m, p) => [m.MoveTo((long)p[0]!, (long)p[1]!)]),
            ]),
            new(5, "Clipboard", "{B5C7E9A1-3D2F-4C6B-9E8A-1F3D5B7C9E83}", 4, "The target's clipboard.",
            [
                new("SetClipboardText", "Puts text on the clipboard.", [V("Text", StringType)], [], (m, p) => m.SetClipboard((string)p[0]!)),
                new("GetClipboardText", "The clipboard's text.", [], [V("Text", StringType)], (m, _) => [m.m_clipboard]),
            ]),
        ];

        TargetState desktop = new(m_nextTargetId++, "localhost", "{0F8FAD5B-D9CB-469F-A165-70867728950E}", 1, 3);
        foreach (Capability capability in m_catalogue.Take(4))
        {
            desktop.Capabilities.Add((m_nextInstanceId++, capability));
        }
        m_targets.Add(desktop);
    }

    /// <summary>Runs one command: its result values, or a CommandException.</summary>
    public (object?[] Results, int DeclaredResults) Execute(string name, object?[] parameters)
    {
        Command command = m_catalogue.SelectMany(c => c.Commands).FirstOrDefault(c => c.Name == name)
            ?? throw new CommandException($"Unknown command '{name}'.");
        if (parameters.Length != command.Parameters.Length)
        {
            throw new CommandException($"'{name}' takes {command.Parameters.Length} parameter(s), got {parameters.Length}.");
        }
        for (int i = 0; i < parameters.Length; i++)
        {
            bool fits = command.Parameters[i].TypeId == IntegerType ? parameters[i] is long : parameters[i] is string;
            if (!fits)
            {
                throw new CommandException($"'{name}': parameter '{command.Parameters[i].Name}' has the wrong type.");
            }
        }
        lock (m_lock)
        {
            return (command.Run(this, parameters), command.Results.Length);
        }
    }

    private TargetState FindTarget(long id) =>
        m_targets.FirstOrDefault(t => t.Id == id) ?? throw new CommandException($"Unknown target {id}.");

    private Capability FindCapability(string guid) =>
        m_catalogue.FirstOrDefault(c => SameGuid(c.Guid, guid)) ?? throw new CommandException($"Unknown capability {guid}.");

    private static bool SameGuid(string a, string b) => Guid.TryParse(a, out Guid x) && Guid.TryParse(b, out Guid y) && x == y;

    private void RequireCapability(long targetId, string label)
    {
        if (!FindTarget(targetId).Capabilities.Any(c => c.Capability.Label == label))
        {
            throw new CommandException($"Target {targetId} does not hold the {label} capability.");
        }
    }

    private object?[] AvailableCapabilities(long targetId)
    {
        TargetState target = FindTarget(targetId);
        return m_catalogue
            .Where(c => target.Capabilities.All(held => held.Capability != c))
            .Select(c => (object?)new object?[] { c.Id, c.Class, 1L, Guid.Parse(c.Guid), c.Label })
            .ToArray();
    }

    private long AddTarget(string name, string guid, long targetClass, long operatingSystem)
    {
        if (string.IsNullOrWhiteSpace(name) || !Guid.TryParse(guid, out _))
        {
            throw new CommandException("A target needs a name and a valid GUID.");
        }
        if (m_targets.Any(t => SameGuid(t.Guid, guid)))
        {
            throw new CommandException($"A target with GUID {guid} is already present.");
        }
        TargetState target = new(m_nextTargetId++, name, guid, targetClass, operatingSystem);
        m_targets.Add(target);
        return target.Id;
    }

    private object?[] RemoveTarget(long id)
    {
        m_targets.Remove(FindTarget(id));
        return [];
    }

    /// <summary>Removes <paramref name="removed"/> and adds <paramref name="added"/> (either may be null).</summary>
    private object?[] ChangeCapability(long targetId, string? removed, string? added)
    {
        TargetState target = FindTarget(targetId);
        int index = target.Capabilities.Count;
        if (removed != null)
        {
            Capability capability = FindCapability(removed);
            index = target.Capabilities.FindIndex(c => c.Capability == capability);
            if (index < 0) throw new CommandException($"Target {targetId} does not hold {capability.Label}.");
        }
        if (added != null)
        {
            Capability capability = FindCapability(added);
            if (target.Capabilities.Any(c => c.Capability == capability))
            {
                throw new CommandException($"Target {targetId} already holds {capability.Label}.");
            }
            target.Capabilities.Insert(index, (m_nextInstanceId++, capability));
            index++;
        }
        if (removed != null) target.Capabilities.RemoveAt(index);
        return [];
    }

    private object?[] ConfigureScreen(long targetId, long width, long height)
    {
        RequireCapability(targetId, "Screen");
        if (width is < 1 or > 1024 || height is < 1 or > 1024)
        {
            throw new CommandException($"Screen size {width}x{height} is out of range (1 to 1024).");
        }
        (m_screenWidth, m_screenHeight) = (width, height);
        (m_mouseX, m_mouseY) = (Math.Min(m_mouseX, width - 1), Math.Min(m_mouseY, height - 1));
        return [];
    }

    private object?[] ConfigureKeyboard(long targetId, string layout)
    {
        RequireCapability(targetId, "Keyboard");
        if (string.IsNullOrWhiteSpace(layout)) throw new CommandException("The keyboard layout must not be empty.");
        m_layout = layout;
        return [];
    }

    private object?[] MoveTo(long x, long y)
    {
        if (x < 0 || y < 0 || x >= m_screenWidth || y >= m_screenHeight)
        {
            throw new CommandException($"Point ({x}, {y}) is outside the {m_screenWidth}x{m_screenHeight} screen.");
        }
        (m_mouseX, m_mouseY) = (x, y);
        return [x, y];
    }

    private object?[] SetClipboard(string text)
    {
        m_clipboard = text;
        return [];
    }

    /// <summary>Width, Height and BGRA pixels: a gradient with a white cross at the mouse position.</summary>
    private object?[] Screenshot()
    {
        int w = (int)m_screenWidth, h = (int)m_screenHeight;
        byte[] pixels = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                bool cross = x == m_mouseX || y == m_mouseY;
                pixels[i] = cross ? (byte)255 : (byte)(255 * x / w);
                pixels[i + 1] = cross ? (byte)255 : (byte)(255 * y / h);
                pixels[i + 2] = cross ? (byte)255 : (byte)96;
                pixels[i + 3] = 255;
            }
        }
        return [(long)w, (long)h, pixels];
    }

    private string AllTargetsJson()
    {
        JsonObject root = [];
        foreach (TargetState target in m_targets)
        {
            JsonObject t = new()
            {
                ["id"] = target.Id, ["guid"] = target.Guid, ["classType"] = target.Class, ["operatingSystem"] = target.OperatingSystem,
            };
            foreach ((long instanceId, Capability capability) in target.Capabilities)
            {
                JsonObject c = new()
                {
                    ["id"] = instanceId, ["guid"] = capability.Guid, ["classType"] = capability.Class, ["helpText"] = capability.HelpText,
                };
                foreach (Command command in capability.Commands)
                {
                    JsonObject cmd = new() { ["guid"] = NameGuid(command.Name), ["helpText"] = command.HelpText };
                    AddValues(cmd, command.Parameters, 1);
                    AddValues(cmd, command.Results, 2);
                    c[command.Name] = cmd;
                }
                t[capability.Label] = c;
            }
            root[target.Name] = t;
        }
        return root.ToJsonString();
    }

    private static void AddValues(JsonObject command, Value[] values, int type)
    {
        for (int i = 0; i < values.Length; i++)
        {
            command[values[i].Name] = new JsonObject { ["type"] = type, ["typeId"] = values[i].TypeId, ["index"] = i };
        }
    }

    private static string NameGuid(string name) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name))).ToString("B").ToUpperInvariant();

    private static JsonObject Field(int type, uint typeId) => new() { ["type"] = type, ["typeId"] = typeId };

    /// <summary>The description of a non-built-in type id, or an empty string for an unknown one.</summary>
    private static string TypeJson(long typeId) => typeId switch
    {
        ImageType => new JsonObject
        {
            ["type"] = 6, ["typeId"] = ImageType, ["name"] = "Image", ["description"] = "A BGRA8 capture.",
            ["Width"] = Field(0, IntegerType), ["Height"] = Field(0, IntegerType), ["Pixels"] = Field(4, BytesType),
        }.ToJsonString(),
        PositionType => new JsonObject
        {
            ["type"] = 6, ["typeId"] = PositionType, ["name"] = "Position", ["description"] = "A point on the screen.",
            ["X"] = Field(0, IntegerType), ["Y"] = Field(0, IntegerType),
        }.ToJsonString(),
        CapabilityListType => new JsonObject
        {
            ["type"] = 5, ["typeId"] = CapabilityListType, ["name"] = "CapabilityInformationList",
            ["arrayof"] = new JsonObject
            {
                ["type"] = 6, ["name"] = "CapabilityInformation",
                ["Id"] = Field(0, IntegerType), ["Class"] = Field(0, IntegerType), ["State"] = Field(0, IntegerType),
                ["Guid"] = Field(2, 1864978281), ["Name"] = Field(3, StringType),
            },
        }.ToJsonString(),
        _ => string.Empty,
    };
}
