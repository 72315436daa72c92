namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Describes the type of a parameter or result value.
/// </summary>
public interface ITypeDescription
{
    string Name { get; }
    string Guid { get; }
    ulong Id { get; }
    string HelpText { get; }
    FundamentalValueType ValueType { get; }
    /// <summary>
    /// A numeric type id that IValueDescription.TypeId also carries.
    /// </summary>
    uint TypeId { get; }

    /// <summary>Element type, non-null for Array type (ValueType == Array).</summary>
    ITypeDescription? ElementTypeDescription { get; }

    /// <summary>Member/variable descriptions, non-null for Object/User-defined type (ValueType == Object)</summary>
    IReadOnlyList<IValueDescription>? VariableDescriptions { get; }
}

/// <summary>
/// Describes a value: a command parameter or result, a command set parameter, or a variable.
/// </summary>
public interface IValueDescription
{
    string Name { get; }
    ulong Id { get; }
    string Guid { get; }
    int Index { get; }
    string HelpText { get; }

    /// <summary>
    /// Numeric type id, alongside the full TypeDescription.
    /// </summary>
    uint TypeId { get; }
    ITypeDescription TypeDescription { get; }
}
