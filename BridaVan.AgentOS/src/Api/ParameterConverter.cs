using System;
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Api;

/// <summary>
/// Converts command parameters provided as strings into .NET values.
/// </summary>
public static class ParameterConverter
{
    /// <summary>
    /// Resolves the .NET type a parameter maps to: derived from its fundamental type
    /// description if available, otherwise string.
    /// </summary>
    private static Type ResolveClrType(ICommandParameterDescription parameter)
    {
        // Parameters whose type never resolved are entered as plain text.
        if (parameter.TypeDescription == null)
        {
            return typeof(string);
        }

        return ClrTypeFromValueType(parameter.TypeDescription.ValueType);
    }

    private static Type ClrTypeFromValueType(FundamentalValueType valueType)
    {
        return valueType switch
        {
            FundamentalValueType.Integer => typeof(long),
            FundamentalValueType.Float => typeof(double),
            FundamentalValueType.Guid => typeof(Guid),
            FundamentalValueType.String => typeof(string),
            FundamentalValueType.Bytes => typeof(byte[]),
            // Object, Array and any other value type fall back to string.
            _ => typeof(string)
        };
    }

    /// <summary>
    /// Friendly display name for an input's resolved .NET type.
    /// </summary>
    public static string FriendlyTypeName(Type type)
    {
        if (type == typeof(int)) return "int";
        if (type == typeof(long)) return "long";
        if (type == typeof(double)) return "double";
        if (type == typeof(float)) return "float";
        if (type == typeof(bool)) return "bool";
        if (type == typeof(string)) return "string";
        if (type == typeof(Guid)) return "Guid";
        if (type == typeof(byte[])) return "bytes (base64)";
        // Types without a friendly name fall back to the CLR short name.
        return type.Name;
    }

    public static object Convert(string input, Type targetType)
    {
        // Parsing uses the current culture and throws FormatException or OverflowException on bad
        // input, for example "1,5" versus "1.5".
        if (targetType == typeof(string)) return input;
        if (targetType == typeof(int)) return int.Parse(input);
        if (targetType == typeof(long)) return long.Parse(input);
        if (targetType == typeof(double)) return double.Parse(input);
        if (targetType == typeof(float)) return float.Parse(input);
        if (targetType == typeof(bool)) return bool.Parse(input);
        if (targetType == typeof(Guid)) return Guid.Parse(input);
        // Byte parameters are expected as base64 text.
        if (targetType == typeof(byte[])) return System.Convert.FromBase64String(input);

        throw new NotSupportedException(
            $"No converter for type '{targetType.FullName}'. Supported: int, long, double, float, bool, string, Guid, byte[] (base64).");
    }

    public static string FriendlyTypeName(ICommandParameterDescription parameter)
    {
        return FriendlyTypeName(ResolveClrType(parameter));
    }

    public static object Convert(string input, ICommandParameterDescription parameter)
    {
        return Convert(input, ResolveClrType(parameter));
    }
}
