using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// A declarative command invocation inside a preset.
/// Parameter values are JSON elements: values whose natural JSON shape exists
/// (strings, numbers) use it directly, other values are
/// JSON-serialized as a complete JSON document into an element. The
/// target parameter description controls how each element is interpreted.
/// </summary>
public sealed class PredefinedCommandDefinition
{
    /// <summary>Name of the command to invoke.</summary>
    [JsonPropertyName("commandName")]
    public string CommandName { get; init; } = string.Empty;

    /// <summary>Parameter name to value mapping.</summary>
    [JsonPropertyName("parameterValues")]
    public IReadOnlyDictionary<string, JsonElement> ParameterValues { get; init; } =
        new Dictionary<string, JsonElement>();
}

/// <summary>
/// A declarative, JSON serializable command set definition. Capability and
/// type information is not included in the definition — it is resolved
/// against the target that loads it, using only the operations available there.
/// </summary>
public sealed class PredefinedCommandSetDefinition
{
    /// <summary>Name for the command set that gets applied.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The commands to invoke, in order.</summary>
    [JsonPropertyName("commands")]
    public IReadOnlyList<PredefinedCommandDefinition> Commands { get; init; } = [];
}

/// <summary>
/// Result of BuildAsync: the built set plus a value for every parameter binding of every command.
/// </summary>
public sealed class CommandSetBuildResult
{
    public CommandSet CommandSet { get; init; } = default!;

    /// <summary>Symbol-based map of all parameter values (superset for UI update).</summary>
    public IReadOnlyDictionary<ICommandSetParameterDescription, CommandParameterValue> ParameterValues { get; init; } =
        new Dictionary<ICommandSetParameterDescription, CommandParameterValue>();
}

/// <summary>
/// Shared logic for filtering and building predefined command sets against installed
/// capabilities.
/// </summary>
public static class PredefinedCommandSetBuilder
{
    /// <summary>
    /// Returns only those presets whose commands are all found in the
    /// installed capability descriptions. This enforces the rule that commands a capability
    /// does not export are hidden — and prevents stale command references
    /// from appearing in the UI menu.
    /// </summary>
    public static IReadOnlyList<PredefinedCommandSetDefinition> FilterForTarget(
        IEnumerable<PredefinedCommandSetDefinition> presets,
        IEnumerable<ICapabilityDescription> installedCapabilities)
    {
        IReadOnlyDictionary<string, ICommandDescription> availableCommands =
            BuildCommandLookup(installedCapabilities);

        // A preset with no commands passes, because All on an empty list is true.
        return presets
            .Where(preset => preset.Commands.All(cmd => availableCommands.ContainsKey(cmd.CommandName)))
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Builds a flat lookup from command name to command description for all capabilities.
    /// </summary>
    public static IReadOnlyDictionary<string, ICommandDescription> BuildCommandLookup(
        IEnumerable<ICapabilityDescription> capabilities)
    {
        Dictionary<string, ICommandDescription> lookup = [];
        // Dropping the capability keeps the same first-wins choice for duplicate command names.
        foreach ((string name, (_, ICommandDescription command)) in BuildCommandLookupWithCapability(capabilities))
        {
            lookup[name] = command;
        }
        return lookup;
    }

    /// <summary>
    /// Builds a lookup from command name to both the owning capability and command description.
    /// The first capability exporting a command name wins.
    /// </summary>
    public static IReadOnlyDictionary<string, (ICapabilityDescription capability, ICommandDescription command)>
        BuildCommandLookupWithCapability(IEnumerable<ICapabilityDescription> capabilities)
    {
        Dictionary<string, (ICapabilityDescription, ICommandDescription)> lookup = [];
        foreach (ICapabilityDescription capability in capabilities)
        {
            foreach (ICommandDescription command in capability.Commands.Values)
            {
                // TryAdd keeps the first capability that exports a name, in the order the
                // capabilities are enumerated.
                _ = lookup.TryAdd(command.Name, (capability, command));
            }
        }

        return lookup;
    }


    /// <summary>
    /// Builds a CommandSet from a preset definition by looking up each named command
    /// in the installed capabilities. Returns both the built CommandSet and
    /// a symbol-based parameter value map for UI state priming.
    /// </summary>
    public static async Task<CommandSetBuildResult> BuildAsync(
        PredefinedCommandSetDefinition preset,
        IEnumerable<ICapabilityDescription> installedCapabilities,
        CancellationToken ct = default)
    {
        IReadOnlyDictionary<string, ICommandDescription> commandLookup =
            BuildCommandLookup(installedCapabilities);

        // The name can be empty, since Name has no JsonPropertyName and defaults to an empty
        // string.
        CommandSet commandSet = new(preset.Name);
        Dictionary<ICommandSetParameterDescription, CommandParameterValue> paramValues = [];

        foreach (PredefinedCommandDefinition predefinedCommand in preset.Commands)
        {
            // An unknown command stops the whole build. Commands added before it are kept only in
            // the local set.
            if (!commandLookup.TryGetValue(predefinedCommand.CommandName, out ICommandDescription? command))
            {
                throw new InvalidOperationException(
                    $"Command '{predefinedCommand.CommandName}' was not found in the installed capabilities.");
            }

            IInvocationDescription invocation = await commandSet.AddCommand(command, true, ct);

            // The loop covers every described parameter, not the JSON keys. JSON keys that match
            // no parameter are ignored.
            foreach (ICommandParameterDescription param in command.ParameterDescriptions.Values)
            {
                // The indexer assumes AddCommand created a binding for every parameter name, and
                // throws if one is missing.
                ICommandSetParameterDescription paramKey =
                    invocation.ParameterBindings[param.Name];

                if (predefinedCommand.ParameterValues.TryGetValue(param.Name, out JsonElement element))
                {
                    (JsonElement value, CommandParameterAttribute attribute) = UnwrapParameterElement(element);
                    object? converted = ConvertJsonElement(value, param, predefinedCommand.CommandName);
                    paramValues[paramKey] = new CommandParameterValue(converted, attribute);
                }
                else
                {
                    // No user value for this parameter: inject a null-valued entry
                    // so that the UI and serialization know about the binding.
                    paramValues[paramKey] = new CommandParameterValue(null);
                }
            }
        }

        return new CommandSetBuildResult
        {
            CommandSet = commandSet,
            ParameterValues = paramValues,
        };
    }

    /// <summary>
    /// Wraps a value in a self-describing JSON element: the value itself as a complete,
    /// self-delimited JSON document, and the message attribute only when non-default.
    /// An attributed value is written as <c>{"value":...,"attribute":"..."}</c>.
    /// </summary>
    public static JsonElement WrapParameterElement(CommandParameterValue value)
    {
        // Serialized with the runtime type, so a subclass's fields are included. A null value
        // serializes as JSON null.
        JsonElement valueElement = JsonSerializer.SerializeToElement(value.Value, value.Value?.GetType() ?? typeof(object));
        // Default-attributed values stay unwrapped, so plain JSON strings and numbers round-trip
        // as themselves.
        if (value.Attribute == CommandParameterAttribute.Default)
        {
            return valueElement;
        }

        return JsonSerializer.SerializeToElement(new ParameterElementWrapper(
            valueElement, value.Attribute.ToString()));
    }

    /// <summary>Unwraps an element written by <see cref="WrapParameterElement"/>.</summary>
    public static (JsonElement element, CommandParameterAttribute attribute) UnwrapParameterElement(
        JsonElement element)
    {
        // All conditions must hold. A user value that happens to have "value" and "attribute" keys
        // with a valid attribute name is still unwrapped.
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("value", out JsonElement value)
            && element.TryGetProperty("attribute", out JsonElement attribute)
            && attribute.ValueKind == JsonValueKind.String
            && Enum.TryParse(attribute.GetString(), out CommandParameterAttribute parsed))
        {
            return (value, parsed);
        }

        return (element, CommandParameterAttribute.Default);
    }

    /// <summary>Converts a JSON element to the .NET value for the parameter's value type.</summary>
    private static object? ConvertJsonElement(JsonElement element, ICommandParameterDescription param, string commandName)
    {
        if (element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // A missing type description is treated as String.
        FundamentalValueType valueType = param.TypeDescription?.ValueType ?? FundamentalValueType.String;
        switch (valueType)
        {
            case FundamentalValueType.Integer:
                RequireJsonKind(element, JsonValueKind.Number, valueType, param.Name, commandName);
                // Throws if the number is fractional or outside the Int64 range, for example 1.5.
                return element.GetInt64();
            case FundamentalValueType.Float:
                RequireJsonKind(element, JsonValueKind.Number, valueType, param.Name, commandName);
                return element.GetDouble();
            case FundamentalValueType.String:
                RequireJsonKind(element, JsonValueKind.String, valueType, param.Name, commandName);
                return element.GetString();
            case FundamentalValueType.Guid:
                RequireJsonKind(element, JsonValueKind.String, valueType, param.Name, commandName);
                string? guidText = element.GetString();
                // Throws a FormatException on malformed text rather than the
                // InvalidOperationException used elsewhere.
                return guidText is null ? null : Guid.Parse(guidText);
            case FundamentalValueType.Bytes:
                RequireJsonKind(element, JsonValueKind.String, valueType, param.Name, commandName);
                string? base64Text = element.GetString();
                // Expects standard Base64, for example "AQI=" gives bytes 1 and 2.
                return base64Text is null ? null : Convert.FromBase64String(base64Text);
            default:
                throw new InvalidOperationException(
                    $"Command '{commandName}', parameter '{param.Name}': " +
                    $"unsupported FundamentalValueType '{valueType}' for JSON {element.ValueKind} value {element}.");
        }
    }

    /// <summary>
    /// Requires the JSON element to have the shape the value type demands —
    /// scalars and guids travel as their natural JSON types.
    /// </summary>
    private static void RequireJsonKind(
        JsonElement element, JsonValueKind expected, FundamentalValueType valueType,
        string paramName, string commandName)
    {
        if (element.ValueKind != expected)
        {
            throw new InvalidOperationException(
                $"Command '{commandName}', parameter '{paramName}': " +
                $"expected a JSON {expected} for type {valueType}, " +
                $"but the JSON value is {element.ValueKind} ({element}).");
        }
    }

    /// <summary>Serialized form of a message-attributed parameter element.</summary>
    private sealed class ParameterElementWrapper
    {
        [JsonPropertyName("value")]
        public JsonElement Value { get; }

        [JsonPropertyName("attribute")]
        public string Attribute { get; }

        public ParameterElementWrapper(JsonElement value, string attribute)
        {
            Value = value;
            Attribute = attribute;
        }
    }
}
