namespace BridaVan.AgentOS.Automation;

// ── Semantic annotations on command parameters ────────────────────────────────

/// <summary>
/// Semantic annotation on a command parameter or result.
/// </summary>
[Flags]
public enum CommandParameterAttribute
{
    /// <summary>No special meaning — a generic value.</summary>
    Default = 0x1,
    /// <summary>This parameter is an X coordinate.</summary>
    CoordinateX = 0x2,
    /// <summary>This parameter is a Y coordinate.</summary>
    CoordinateY = 0x4,
}

// ── Value type discriminant ───────────────────────────────────────────────────

/// <summary>
/// Discriminant for the primitive / composite types that flow over the Agent OS wire.
/// </summary>
public enum FundamentalValueType : long
{
    /// <summary>
    /// A single discriminant covers all integer widths, so the actual width must come from the type
    /// description.
    /// </summary>
    Integer = 0x00,  // Any integer type (I8..I64, U8..U64)
    Float = 0x01,  // Float, Double
    Guid = 0x02,  // System.Guid
    String = 0x03,  // string
    Bytes = 0x04,  // byte[]
    /// <summary>
    /// Array types set ElementTypeDescription, and Object types set VariableDescriptions.
    /// </summary>
    Array = 0x05,  // T[]
    Object = 0x06,  // User-defined struct / record
}

// ── Command description ───────────────────────────────────────────────────────

public interface ICommandDescription
{
    string Name { get; }
    ulong Id { get; }
    string Guid { get; }
    string HelpText { get; }

    /// <summary>
    /// Keyed by parameter name. Setup import matches configure values against these keys.
    /// </summary>
    IReadOnlyDictionary<string, ICommandParameterDescription> ParameterDescriptions { get; }
    IReadOnlyDictionary<string, ICommandResultDescription> ResultDescriptions { get; }
}

/// <summary>An input value of a command.</summary>
public interface ICommandParameterDescription : IValueDescription
{
}

/// <summary>A value a command returns.</summary>
public interface ICommandResultDescription : IValueDescription
{
}
