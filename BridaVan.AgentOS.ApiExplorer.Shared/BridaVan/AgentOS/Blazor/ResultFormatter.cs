/*
 * Renders decoded command results either as a JSON tree for the API Explorer or as indented plain
 * text for the SDK Tester. Both paths work the same way. With no command list, the value is
 * rendered untyped. With one command, its result descriptions drive the rendering. With several,
 * the result array is split positionally across the commands that declare results. Decoded objects
 * and arrays arrive as object[], and the type description decides whether such an array becomes
 * named fields, a list or a byte blob. Whenever counts do not line up, rendering falls back to the
 * untyped form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Blazor;

public static class ResultFormatter
{
    /// <summary>
    /// Fields are included so that structs exposing their data as public fields, such as value
    /// tuples, serialize with their members.
    /// </summary>
    private static readonly JsonSerializerOptions s_leafJsonOptions = new JsonSerializerOptions { IncludeFields = true };

    // --- JSON form (API Explorer tab) ---

    public static JsonNode? ToJson(object? result, IReadOnlyList<ICommandDescription>? invokedCommands = null)
    {
        if (invokedCommands == null || invokedCommands.Count == 0)
            return ToJsonValue(result, null);
        if (invokedCommands.Count == 1)
            return ToJsonCommandResult(result, invokedCommands[0]);

        // Only commands that declare results take a slot in the combined array. For example, three
        // commands of which two return values expect a two-element array, with slot i paired with
        // the i-th of those two.
        List<ICommandDescription> typedCommands = invokedCommands.Where(c => c.ResultDescriptions.Count > 0).ToList();
        if (result is object[] multi && multi.Length == typedCommands.Count)
        {
            JsonObject obj = new();
            for (int i = 0; i < typedCommands.Count; i++)
            {
                object? slot = multi[i];
                object? value = UnwrapSingleResultSlot(slot, typedCommands[i]);
                obj[typedCommands[i].Name] = ToJsonCommandResult(value, typedCommands[i]);
            }

            return obj;
        }

        // A non-array result or a length mismatch gives up on naming and renders the value
        // untyped.
        return ToJsonValue(result, null);
    }

    private static JsonNode? ToJsonCommandResult(object? result, ICommandDescription command)
    {
        // The descriptions are sorted by Index so that element i of a multi-result array lines up
        // with the i-th described result.
        List<ICommandResultDescription> descs = command.ResultDescriptions.Values.OrderBy(d => d.Index).ToList();

        if (descs.Count == 1)
            return ToJsonValue(result, descs[0].TypeDescription);

        // Zero descriptions, or an array whose length differs from the description count, fall
        // through to untyped rendering.
        if (descs.Count > 1 && result is object[] multi && multi.Length == descs.Count)
        {
            JsonObject obj = new();
            for (int i = 0; i < descs.Count; i++)
                obj[descs[i].Name] = ToJsonValue(multi[i], descs[i].TypeDescription);
            return obj;
        }

        return ToJsonValue(result, null);
    }

    private static JsonNode? ToJsonValue(object? value, ITypeDescription? typeDescription)
    {
        if (value is null)
            return null;

        if (value is byte[] bytes)
            return JsonValue.Create(Convert.ToBase64String(bytes));

        if (value is object[] arr)
        {
            // A Bytes-typed value decoded as an object[] of numbers is converted element by
            // element with Convert.ToByte. Any element outside 0–255 throws.
            if (typeDescription?.ValueType == FundamentalValueType.Bytes)
                return JsonValue.Create(Convert.ToBase64String(arr.Select(Convert.ToByte).ToArray()));
            if (typeDescription?.ValueType == FundamentalValueType.Object && typeDescription.VariableDescriptions is { Count: > 0 })
                return ToJsonObject(arr, typeDescription.VariableDescriptions);
            // The element type is passed down only for Array-typed descriptions. Otherwise the
            // elements are rendered untyped, so byte arrays and structs inside them still use
            // their own cases.
            ITypeDescription? elementType = typeDescription?.ValueType == FundamentalValueType.Array
                ? typeDescription.ElementTypeDescription : null;
            return ToJsonArray(arr, elementType);
        }

        // Structs (e.g. LocationDescription): always System.Text.Json.
        return JsonSerializer.SerializeToNode(value, value.GetType(), s_leafJsonOptions);
    }

    private static JsonObject ToJsonObject(object[] arr, IReadOnlyList<IValueDescription> variableDescriptions)
    {
        JsonObject obj = new();
        foreach (IValueDescription desc in variableDescriptions.OrderBy(d => d.Index))
        {
            // An Index outside the array yields a null member rather than an exception, so a short
            // array produces nulls for the missing fields.
            object? child = desc.Index >= 0 && desc.Index < arr.Length ? arr[desc.Index] : null;
            obj[desc.Name] = ToJsonValue(child, desc.TypeDescription);
        }

        return obj;
    }

    private static JsonArray ToJsonArray(object[] arr, ITypeDescription? elementTypeDescription)
    {
        JsonArray ja = new();
        foreach (object? el in arr)
            ja.Add(ToJsonValue(el, elementTypeDescription));
        return ja;
    }

    // --- Text form (SDK Tester Results pane) ---

    /// <summary>
    /// Format an <see cref="InvocationResult.Value"/> with its invoked commands
    /// for the SDK Tester Results pane: untyped results as "OK", typed
    /// results as a plain-text rendering that can be copied from the pane.
    /// </summary>
    public static string FormatInvocationResult(InvocationResult result)
    {
        // When no invoked command declares results, the value is not shown and the pane reads just
        // "OK".
        bool hasTyped = result.InvokedCommands.Any(c => c.ResultDescriptions.Count > 0);
        return hasTyped
            ? Format(result.Value, result.InvokedCommands)
            : "OK";
    }

    public static string Format(object? result, IReadOnlyList<ICommandDescription>? invokedCommands = null)
    {
        if (invokedCommands == null || invokedCommands.Count == 0)
            return FormatValue(result, null, 0);
        if (invokedCommands.Count == 1)
            return FormatCommandResult(result, invokedCommands[0], 0);

        List<ICommandDescription> typedCommands = invokedCommands.Where(c => c.ResultDescriptions.Count > 0).ToList();
        // This uses the same positional pairing as ToJson, but each command becomes a "Name:
        // rendering" line with its members indented one level deeper.
        if (result is object[] multi && multi.Length == typedCommands.Count)
        {
            StringBuilder sb = new();
            for (int i = 0; i < typedCommands.Count; i++)
            {
                object? slot = multi[i];
                object? value = UnwrapSingleResultSlot(slot, typedCommands[i]);
                sb.Append(typedCommands[i].Name).Append(": ")
                    .AppendLine(FormatCommandResult(value, typedCommands[i], 1));
            }

            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        return FormatValue(result, null, 0);
    }

    private static object? UnwrapSingleResultSlot(object? entry, ICommandDescription command)
    {
        // A single-result command is always wrapped by CreateCommandCombination as a
        // one-element array; unwrap it so FormatCommandResult sees the raw value.
        if (command.ResultDescriptions.Count == 1 && entry is object[] { Length: 1 } one)
            return one[0];
        return entry;
    }

    private static string FormatCommandResult(object? result, ICommandDescription command, int indent)
    {
        List<ICommandResultDescription> descs = command.ResultDescriptions.Values.OrderBy(d => d.Index).ToList();

        if (descs.Count == 1)
            return FormatValue(result, descs[0].TypeDescription, indent);

        if (descs.Count > 1 && result is object[] multi && multi.Length == descs.Count)
        {
            StringBuilder sb = new();
            for (int i = 0; i < descs.Count; i++)
                sb.AppendLine($"{descs[i].Name}: {FormatValue(multi[i], descs[i].TypeDescription, indent + 1)}");
            return sb.ToString().TrimEnd();
        }

        return FormatValue(result, null, indent);
    }

    /// <summary>
    /// Plain-text rendering of a decoded result value. Object-typed arrays (the
    /// decoded form of object/array results) render as {Name: value} / [value, …]
    /// lines; binary arrays as a byte summary; structs (e.g. LocationDescription)
    /// as field lines.
    /// </summary>
    private static string FormatValue(object? value, ITypeDescription? typeDescription, int indent)
    {
        if (value is null)
            return "(null)";

        // Unlike ToJsonValue, a Bytes-typed object[] is not collapsed here; it is printed as a
        // list of elements.
        if (value is object[] arr)
        {
            if (typeDescription?.ValueType == FundamentalValueType.Object && typeDescription.VariableDescriptions is { Count: > 0 })
                return FormatObject(arr, typeDescription.VariableDescriptions, indent);
            ITypeDescription? elementType = typeDescription?.ValueType == FundamentalValueType.Array
                ? typeDescription.ElementTypeDescription : null;
            return FormatArray(arr, elementType, indent);
        }

        if (value is byte[] bytes)
            return $"byte[{bytes.Length}]: {BitConverter.ToString(bytes, 0, Math.Min(bytes.Length, 16))}{(bytes.Length > 16 ? "…" : "")}";

        if (value is string || value is Guid || value.GetType().IsPrimitive)
            return value.ToString() ?? "(null)";

        // Struct (e.g. LocationDescription returned by GetLocationAsync).
        Type t = value.GetType();
        // A value tuple prints one "ItemN: value" line per public field. Nested values keep the
        // same indent, not a deeper one.
        if (t.IsValueType && t.Name.StartsWith("ValueTuple", StringComparison.Ordinal))
        {
            StringBuilder sb = new();
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                sb.AppendLine($"{f.Name}: {FormatValue(f.GetValue(value), null, indent)}");
            return sb.ToString().TrimEnd();
        }
        FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.Instance);
        // A struct with no public instance fields gets a placeholder that names its type instead
        // of an empty string.
        if (t.IsValueType && fields.Length == 0)
            return $"({t.Name} — no fields)";
        if (t.IsValueType)
        {
            StringBuilder sb = new();
            foreach (FieldInfo f in fields)
                sb.AppendLine($"{f.Name}: {FormatValue(f.GetValue(value), null, indent)}");
            return sb.ToString().TrimEnd();
        }
        // Reference types other than string, and anything else left over, fall back to ToString.
        return value.ToString() ?? "(null)";
    }

    private static string FormatObject(object[] arr, IReadOnlyList<IValueDescription> variableDescriptions, int indent)
    {
        // Members are indented two spaces per level below the current one, and the closing brace
        // is aligned with the current level. At indent 0, members get two spaces and the brace
        // sits at column 0; a nested object at indent 1 puts its members at four spaces.
        string pad = new string(' ', (indent + 1) * 2);
        string closePad = new string(' ', indent * 2);
        StringBuilder sb = new();
        sb.AppendLine("{");
        foreach (IValueDescription desc in variableDescriptions.OrderBy(d => d.Index))
        {
            object? child = desc.Index >= 0 && desc.Index < arr.Length ? arr[desc.Index] : null;
            sb.Append(pad).Append(desc.Name).Append(": ")
                .AppendLine(FormatValue(child, desc.TypeDescription, indent + 1));
        }
        sb.Append(closePad).Append('}');
        return sb.ToString();
    }

    private static string FormatArray(object[] arr, ITypeDescription? elementTypeDescription, int indent)
    {
        // An empty array is printed inline as "[]" instead of as an empty bracket block.
        if (arr.Length == 0)
            return "[]";
        string pad = new string(' ', (indent + 1) * 2);
        string closePad = new string(' ', indent * 2);
        StringBuilder sb = new();
        sb.AppendLine("[");
        foreach (object? el in arr)
        {
            sb.Append(pad);
            sb.AppendLine(FormatValue(el, elementTypeDescription, indent + 1));
        }

        sb.Append(closePad).Append(']');
        return sb.ToString();
    }
}
