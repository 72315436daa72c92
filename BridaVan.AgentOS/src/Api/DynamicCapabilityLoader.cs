/*
 * Turns the agent's self-description into an in-memory model of automation targets with their
 * capabilities, commands, parameters and results. LoadAsync sends one command, takes its string
 * reply, and walks the JSON through three nested levels. At each level, every non-reserved
 * object-valued property becomes an entry of the next level. Values whose type id is in the
 * built-in table get a type description at once. The rest keep none until
 * FetchAllUnknownTypeDescriptionsAsync is called on the loaded targets; it requests each missing
 * id once in a single command set and assigns the parsed descriptions back onto the same objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Api;

/// <summary>
/// Runtime discovery of automation targets, capabilities and commands through the well-known
/// <c>AutomationTargetAllGetJson</c> command. No capability, target or command names are
/// hardcoded: the metadata of commands and custom capabilities is carried entirely within the
/// returned payload.
/// </summary>
internal static class DynamicCapabilityLoader
{
    /// <summary>
    /// Reserved top-level keys within an automation target object. Any other object-valued
    /// property is a capability envelope.
    /// </summary>
    private static readonly HashSet<string> TargetReservedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "classType",
        "operatingSystem",
        "guid"
    };


    /// <summary>
    /// Reserved keys within a capability envelope. Any other object-valued property is a
    /// command.
    /// </summary>
    private static readonly HashSet<string> CapabilityReservedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "id",
        "classType",
        "helpText",
        "guid"
    };

    /// <summary>
    /// Reserved keys within a command envelope. Any other object-valued property is a
    /// parameter description.
    /// </summary>
    private static readonly HashSet<string> CommandReservedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "helpText",
        "guid"
    };

    /// <summary>
    /// Maps well-known type ids to their fundamental value type. Unknown type ids have no
    /// fundamental type and yield no <see cref="ITypeDescription"/>.
    /// </summary>
    private static readonly Dictionary<uint, FundamentalValueType> TypeIdToValueType = new()
    {
        [117570594u] = FundamentalValueType.String,
        [4163231157u] = FundamentalValueType.Integer,
        [4264256046u] = FundamentalValueType.Bytes,
        [3827919475u] = FundamentalValueType.Float,
        [1864978281u] = FundamentalValueType.Guid
    };

    /// <summary>
    /// Extracts a string result: either a raw string, or the first element of an array
    /// envelope if it is a string.
    /// </summary>
    private static string? ExtractString(object? raw)
    {
        // A reply may be a bare string or an array wrapping it. For ["{...}", 5] the first element
        // is returned. An empty array, a non-string first element or any other shape yields null,
        // which callers treat like an empty reply.
        return raw switch
        {
            string s => s,
            object?[] { Length: > 0 } array when array[0] is string s => s,
            _ => null
        };
    }

    /// <summary>
    /// Builds a <see cref="ITypeDescription"/> for a built-in type id; the fundamental type
    /// is resolved via <see cref="TypeIdToValueType"/>. Returns <c>null</c> for unknown type
    /// ids.
    /// </summary>
    private static ITypeDescription? BuildTypeDescription(uint typeId)
    {
        // Only ids in the table yield a description here. Any other id returns null, so
        // CollectUnresolved later picks the value up for remote resolution.
        if (!TypeIdToValueType.TryGetValue(typeId, out FundamentalValueType valueType))
        {
            return null;
        }

        // Built-in descriptions carry only the fundamental type and the id. The string arguments
        // are empty, and the last two arguments, which ParseTypeDescription fills with element
        // type and fields, are null.
        return new TypeDescription(valueType, typeId, string.Empty, string.Empty, string.Empty, null, null);
    }

    /// <summary>
    /// Collects every parameter/result whose <c>typeId</c> is not built in, resolves them via
    /// the batched <c>AutomationTargetCapabilityCommandValueTypeAllGetJson</c> command set
    /// (each type id is requested only once) and attaches the resulting descriptions. Call
    /// right after <see cref="LoadAsync(ICapabilityCommandExecutor, CancellationToken)"/>.
    /// </summary>
    internal static async Task FetchAllUnknownTypeDescriptionsAsync(IReadOnlyList<ITargetDescription> targets,
        ICapabilityCommandExecutor executor, CancellationToken ct = default)
    {
        // Built-in descriptions are already attached; collect every value whose type
        // description is still missing.
        Dictionary<uint, List<IValueDescription>> pending = new();
        // Every command of every capability of every target is walked. Parameters and results
        // share one pending map, so a type id used by both is still requested once.
        foreach (ITargetDescription target in targets)
        {
            foreach (ICapabilityDescription capability in target.Capabilities)
            {
                foreach (ICommandDescription command in capability.Commands.Values)
                {
                    CollectUnresolved(command.ParameterDescriptions.Values, pending);
                    CollectUnresolved(command.ResultDescriptions.Values, pending);
                }
            }
        }

        // With no unresolved values, no command set is sent.
        if (pending.Count == 0)
        {
            return;
        }

        // The key list is taken once and used both to build the entries and to read the replies,
        // so result i belongs to typeIds[i]. For pending ids 500 and 600, results[1] describes
        // every value with id 600.
        List<uint> typeIds = pending.Keys.ToList();

        // One batched set request sending one
        // AutomationTargetCapabilityCommandValueTypeAllGetJson command per unknown type id.
        List<CommandEntry> entries = typeIds
            .Select(id => new CommandEntry(
                "AutomationTargetCapabilityCommandValueTypeAllGetJson",
                new[] { new CommandParameterValue((long)id, CommandParameterAttribute.Default) }))
            .ToList();

        // All lookups travel in one round trip, and the reply is expected to be an array with one
        // element per entry.
        object? raw = await executor.SendCommandSetAsync(
            "ResolveTypeDescriptions", entries, ct)
            .ConfigureAwait(false);

        // Replies are matched by position, so a non-array reply or a count that differs from the
        // number of requested ids aborts the whole pass. No description has been assigned at that
        // point.
        if (raw is not object?[] results || results.Length != typeIds.Count)
        {
            throw new InvalidOperationException(
                "AutomationTargetCapabilityCommandValueTypeAllGetJson set returned an unexpected result shape.");
        }

        for (int i = 0; i < typeIds.Count; i++)
        {
            string? json = ExtractString(results[i]);
            // An empty or missing reply for one id leaves its values with a null TypeDescription,
            // and the loop moves on to the next id.
            if (string.IsNullOrWhiteSpace(json))
            {
                continue;
            }

            using JsonDocument document = JsonDocument.Parse(json);
            // The one parsed description object is shared by every value with this id.
            ITypeDescription? description = ParseTypeDescription(document.RootElement);
            foreach (IValueDescription value in pending[typeIds[i]])
            {
                // Only these two concrete classes are updated; a value of any other class is left
                // unchanged.
                switch (value)
                {
                    case CommandParameterDescription parameter:
                        parameter.TypeDescription = description;
                        break;
                    case CommandResultDescription result:
                        result.TypeDescription = description;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Groups all values without a type description by type id. Values that already carry a
    /// description are skipped.
    /// </summary>
    private static void CollectUnresolved(IEnumerable<IValueDescription> values,
        Dictionary<uint, List<IValueDescription>> pending)
    {
        foreach (IValueDescription value in values)
        {
            if (value.TypeDescription != null)
            {
                continue;
            }

            // Values are grouped by type id, and every value is kept in the list so the single
            // reply per id can be applied to all of them. For example, three parameters with id
            // 500 give one key holding three values.
            if (!pending.TryGetValue(value.TypeId, out List<IValueDescription>? list))
            {
                list = new List<IValueDescription>();
                pending[value.TypeId] = list;
            }

            list.Add(value);
        }
    }

    /// <summary>
    /// Loads all automation targets with their capabilities and commands through the
    /// well-known <c>AutomationTargetAllGetJson</c> command.
    /// </summary>
    internal static async Task<IReadOnlyList<ITargetDescription>> LoadAsync(ICapabilityCommandExecutor client,
        CancellationToken ct = default)
    {
        // The discovery command takes no parameters. Its reply is expected to be a JSON string,
        // possibly wrapped in an array.
        object? raw = await client.SendCommandAsync(
            "AutomationTargetAllGetJson",
            Array.Empty<CommandParameterValue>(), ct).ConfigureAwait(false);

        string? json = ExtractString(raw);
        // A null, empty or whitespace reply is treated as having no targets rather than as an
        // error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<ITargetDescription>();
        }

        return Parse(json);
    }

    private static IReadOnlyList<ITargetDescription> Parse(string json)
    {
        List<ITargetDescription> targets = new();

        using JsonDocument document = JsonDocument.Parse(json);
        // Each object-valued root property is one target, and its property name is passed to the
        // TargetDescription along with the parsed fields. JsonDocument.Parse throws on malformed
        // text, and EnumerateObject throws if the root is not a JSON object.
        foreach (JsonProperty targetProperty in document.RootElement.EnumerateObject())
        {
            if (targetProperty.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            JsonElement targetElement = targetProperty.Value;

            // Missing or non-numeric metadata falls back to defaults: id 0, an empty guid, and
            // Undefined class and operating system. A string such as "5" counts as non-numeric and
            // is ignored.
            ulong id = 0;
            if (targetElement.TryGetProperty("id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.Number)
            {
                // A fractional or out-of-range number makes GetInt64 throw, which aborts the whole
                // load.
                id = (ulong)idElement.GetInt64();
            }

            string guid = string.Empty;
            if (targetElement.TryGetProperty("guid", out JsonElement guidElement)
                && guidElement.ValueKind == JsonValueKind.String)
            {
                guid = guidElement.GetString() ?? string.Empty;
            }

            TargetClass targetClass = TargetClass.Undefined;
            if (targetElement.TryGetProperty("classType", out JsonElement classTypeElement)
                && classTypeElement.ValueKind == JsonValueKind.Number)
            {
                // An unknown code is kept as a plain enum value; only an absent or non-numeric
                // classType yields Undefined.
                targetClass = (TargetClass)(int)classTypeElement.GetInt64();
            }

            TargetOperatingSystem operatingSystem = TargetOperatingSystem.Undefined;
            if (targetElement.TryGetProperty("operatingSystem", out JsonElement osElement)
                && osElement.ValueKind == JsonValueKind.Number)
            {
                operatingSystem = (TargetOperatingSystem)(int)osElement.GetInt64();
            }

            // Every other object-valued property is a capability envelope.
            List<ICapabilityDescription> capabilities = new();
            // Capabilities are found by exclusion. Reserved keys (matched ignoring case, so "ID"
            // too) and non-object values are skipped, and every remaining property becomes a
            // capability in JSON order, named by its key.
            foreach (JsonProperty capabilityProperty in targetElement.EnumerateObject())
            {
                if (TargetReservedKeys.Contains(capabilityProperty.Name))
                {
                    continue;
                }

                if (capabilityProperty.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                capabilities.Add(ParseCapability(capabilityProperty.Name, capabilityProperty.Value));
            }

            // Every object-valued root property yields a target, even one with no metadata and no
            // capabilities.
            targets.Add(new TargetDescription(targetProperty.Name, id, guid, targetClass, operatingSystem,
                capabilities));
        }

        return targets;
    }

    private static CapabilityDescription ParseCapability(string name, JsonElement elem)
    {
        // Capability metadata follows the same default-on-missing pattern as targets: id 0, empty
        // guid and help text, and Undefined class.
        ulong capabilityId = 0;
        if (elem.TryGetProperty("id", out JsonElement idElement)
            && idElement.ValueKind == JsonValueKind.Number)
        {
            capabilityId = (ulong)idElement.GetInt64();
        }

        string capabilityGuid = string.Empty;
        if (elem.TryGetProperty("guid", out JsonElement guidElement)
            && guidElement.ValueKind == JsonValueKind.String)
        {
            capabilityGuid = guidElement.GetString() ?? string.Empty;
        }

        string helpText = string.Empty;
        if (elem.TryGetProperty("helpText", out JsonElement helpElement)
            && helpElement.ValueKind == JsonValueKind.String)
        {
            helpText = helpElement.GetString() ?? string.Empty;
        }

        CapabilityClass capabilityClass = CapabilityClass.Undefined;
        if (elem.TryGetProperty("classType", out JsonElement classTypeElement)
            && classTypeElement.ValueKind == JsonValueKind.Number)
        {
            // Unlike the target fields, classType is cast straight from long to the enum without
            // going through int.
            capabilityClass = (CapabilityClass)classTypeElement.GetInt64();
        }

        Dictionary<string, ICommandDescription> commands = new();
        // Commands are keyed by property name. Assigning through the indexer means a repeated name
        // keeps the last parsed command instead of throwing.
        foreach (JsonProperty commandProperty in elem.EnumerateObject())
        {
            if (CapabilityReservedKeys.Contains(commandProperty.Name))
            {
                continue;
            }

            // Every other object-valued property is a command envelope.
            if (commandProperty.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            commands[commandProperty.Name] = ParseCommand(commandProperty.Name, commandProperty.Value);
        }

        return new CapabilityDescription(name, capabilityId, capabilityGuid, helpText, capabilityClass, commands);
    }

    private static CommandDescription ParseCommand(string name, JsonElement elem)
    {
        string commandGuid = string.Empty;
        if (elem.TryGetProperty("guid", out JsonElement guidElement)
            && guidElement.ValueKind == JsonValueKind.String)
        {
            commandGuid = guidElement.GetString() ?? string.Empty;
        }

        string helpText = string.Empty;
        if (elem.TryGetProperty("helpText", out JsonElement helpElement)
            && helpElement.ValueKind == JsonValueKind.String)
        {
            helpText = helpElement.GetString() ?? string.Empty;
        }

        // Every other object-valued property is a parameter or result description; its
        // "type" property tells which of the two it is.
        List<(int Index, string Name, CommandParameterDescription)> parameters = new();
        List<(int Index, string Name, CommandResultDescription)> results = new();
        foreach (JsonProperty valueProperty in elem.EnumerateObject())
        {
            // Only helpText and guid are reserved at this level, so properties named id or
            // classType that hold objects are treated as value descriptions.
            if (CommandReservedKeys.Contains(valueProperty.Name))
            {
                continue;
            }

            if (valueProperty.Value.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            JsonElement valueElement = valueProperty.Value;
            if (!valueElement.TryGetProperty("type",
                    out JsonElement parameterTypeElement)
                || parameterTypeElement.ValueKind != JsonValueKind.Number
                || !valueElement.TryGetProperty("typeId",
                    out JsonElement typeIdElement)
                || typeIdElement.ValueKind != JsonValueKind.Number)
            {
                continue; // Entries without a numeric type and typeId are skipped.
            }

            long parameterType = parameterTypeElement.GetInt64();
            // GetUInt32 throws if typeId is negative, fractional or above uint.MaxValue, which
            // aborts the whole load rather than skipping this value.
            uint typeId = typeIdElement.GetUInt32();

            // A missing or non-numeric index defaults to 0, so such values sort before those with
            // index 1 and alongside any explicit 0.
            int order = 0;
            if (valueElement.TryGetProperty("index",
                    out JsonElement orderElement)
                && orderElement.ValueKind == JsonValueKind.Number)
            {
                order = orderElement.GetInt32();
            }

            string valueGuid = string.Empty;
            if (valueElement.TryGetProperty("guid",
                    out JsonElement valueGuidElement)
                && valueGuidElement.ValueKind == JsonValueKind.String)
            {
                valueGuid = valueGuidElement.GetString() ?? string.Empty;
            }

            string valueHelp = string.Empty;
            if (valueElement.TryGetProperty("helpText",
                    out JsonElement valueHelpElement)
                && valueHelpElement.ValueKind == JsonValueKind.String)
            {
                valueHelp = valueHelpElement.GetString() ?? string.Empty;
            }

            // Type 1 denotes a parameter, type 2 a (return) value.
            ITypeDescription? typeDescription = BuildTypeDescription(typeId);
            // Any type other than 1 or 2 is ignored after its fields have been read, so such an
            // entry appears in neither dictionary.
            if (parameterType == 1)
            {
                parameters.Add((order, valueProperty.Name,
                    new CommandParameterDescription(valueProperty.Name, valueGuid, order, valueHelp, typeId,
                        typeDescription)));
            }
            else if (parameterType == 2)
            {
                results.Add((order, valueProperty.Name,
                    new CommandResultDescription(valueProperty.Name, valueGuid, order, valueHelp, typeId,
                        typeDescription)));
            }
        }

        // Ordered by execution index.
        Dictionary<string, ICommandParameterDescription> parameterDescriptions =
            parameters.OrderBy(t => t.Index).ToDictionary(t => t.Name, t => (ICommandParameterDescription)t.Item3);
        // OrderBy is stable, so values with equal index keep their JSON order; for example, b with
        // index 1 and a with index 0 are inserted as a then b. ToDictionary throws if two entries
        // in one list share a name.
        Dictionary<string, ICommandResultDescription> resultDescriptions =
            results.OrderBy(t => t.Index).ToDictionary(t => t.Name, t => (ICommandResultDescription)t.Item3);

        // Parameters and results carry either the built-in description or null; the null ones are
        // filled in later by FetchAllUnknownTypeDescriptionsAsync.
        return new CommandDescription(name, commandGuid, helpText, parameterDescriptions, resultDescriptions);
    }

    /// <summary>
    /// Parses a type description payload returned by the
    /// <c>AutomationTargetCapabilityCommandValueTypeAllGetJson</c> command.
    /// </summary>
    private static ITypeDescription? ParseTypeDescription(JsonElement elem)
    {
        // A payload without a numeric type is taken as an Object, so its object-valued properties
        // are read as fields.
        FundamentalValueType valueType = FundamentalValueType.Object;
        if (elem.TryGetProperty("type", out JsonElement typeElement) && typeElement.ValueKind == JsonValueKind.Number)
        {
            valueType = (FundamentalValueType)typeElement.GetInt64();
        }

        uint typeId = 0;
        if (elem.TryGetProperty("typeId", out JsonElement typeIdElement)
            && typeIdElement.ValueKind == JsonValueKind.Number)
        {
            typeId = typeIdElement.GetUInt32();
        }

        string name = string.Empty;
        if (elem.TryGetProperty("name", out JsonElement nameElement) && nameElement.ValueKind == JsonValueKind.String)
        {
            name = nameElement.GetString() ?? string.Empty;
        }

        string description = string.Empty;
        if (elem.TryGetProperty("description", out JsonElement descriptionElement)
            && descriptionElement.ValueKind == JsonValueKind.String)
        {
            description = descriptionElement.GetString() ?? string.Empty;
        }

        ITypeDescription? arrayOf = null;
        // Element types are read only for Array payloads, recursing into the arrayof object. For
        // other types an arrayof property is ignored, and a missing one leaves arrayOf null.
        if (valueType == FundamentalValueType.Array && elem.TryGetProperty("arrayof", out JsonElement arrayOfElement)
            && arrayOfElement.ValueKind == JsonValueKind.Object)
        {
            arrayOf = ParseTypeDescription(arrayOfElement);
        }

        List<IValueDescription> fieldDescriptions = new List<IValueDescription>();
        // For Object payloads, every object-valued property becomes a field, numbered 0, 1, 2 in
        // JSON order from the list's current count, and each field object is itself parsed
        // recursively. Non-object payloads get an empty field list, never null.
        if (valueType == FundamentalValueType.Object)
        {
            foreach (JsonProperty fieldProperty in elem.EnumerateObject())
            {
                if (fieldProperty.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Field descriptions carry the field type's id at the top level.
                uint fieldTypeId = 0;
                if (fieldProperty.Value.TryGetProperty("typeId", out JsonElement fieldTypeIdElement)
                    && fieldTypeIdElement.ValueKind == JsonValueKind.Number)
                {
                    fieldTypeId = fieldTypeIdElement.GetUInt32();
                }

                // The field's typeId is passed here and also, through the recursive call, inside
                // its type description. A field without a numeric type is parsed as a nested
                // Object.
                fieldDescriptions.Add(new ValueDescription(fieldProperty.Name, fieldDescriptions.Count, fieldTypeId,
                    ParseTypeDescription(fieldProperty.Value), string.Empty));
            }
        }

        // Unlike BuildTypeDescription, this path never returns null, and it carries the payload's
        // name and description.
        return new TypeDescription(valueType, typeId, name, string.Empty, description, arrayOf, fieldDescriptions);
    }
}
