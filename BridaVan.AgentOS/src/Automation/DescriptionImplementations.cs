/*
 * Plain holder types for metadata about types, values, command parameters, results, commands,
 * capabilities, command-set parameters, variables and targets. Each one takes its data through an
 * internal constructor and exposes it through its interface. Several members are never assigned
 * and keep their defaults, such as Id on most types and the capability flags on TargetDescription.
 * Parameter and result descriptions have an internal setter on TypeDescription, so code in the
 * assembly can set their type after construction. Collections are stored as passed, except where a
 * constructor makes a fresh empty dictionary or array.
 */
using System;
using System.Collections.Generic;

namespace BridaVan.AgentOS.Automation;

// Plain holder types for capability/command/type metadata.

internal sealed class TypeDescription : ITypeDescription
{
    public string Name { get; }
    public string Guid { get; }
    /// <summary>
    /// Id is neither assigned nor settable, so it always reads 0.
    /// </summary>
    public ulong Id { get; }
    public string HelpText { get; }
    public FundamentalValueType ValueType { get; }
    public uint TypeId { get; }
    public ITypeDescription ElementTypeDescription { get; }
    public IReadOnlyList<IValueDescription> VariableDescriptions { get; }

    /// <summary>
    /// Every argument except valueType is optional. Left out, the strings become empty, typeId
    /// becomes 0 and the element type becomes null.
    /// </summary>
    internal TypeDescription(
        FundamentalValueType valueType,
        uint typeId = 0,
        string name = "",
        string guid = "",
        string helpText = "",
        ITypeDescription elementTypeDescription = null,
        IReadOnlyList<IValueDescription> variableDescriptions = null)
    {
        ValueType = valueType;
        TypeId = typeId;
        Name = name;
        Guid = guid;
        HelpText = helpText;
        ElementTypeDescription = elementTypeDescription;
        // A null list becomes an empty array, so callers can enumerate VariableDescriptions
        // without checking for null.
        VariableDescriptions = variableDescriptions ?? Array.Empty<IValueDescription>();
    }
}

internal sealed class ValueDescription : IValueDescription
{
    public string Name { get; }
    /// <summary>
    /// The constructor never sets Guid, so it always stays empty. Id below likewise always stays 0.
    /// </summary>
    public string Guid { get; } = string.Empty;
    public ulong Id { get; }
    public int Index { get; }
    public string HelpText { get; }
    public uint TypeId { get; }
    public ITypeDescription TypeDescription { get; }

    internal ValueDescription(string name, int index, uint typeId, ITypeDescription typeDescription, string helpText = "")
    {
        Name = name;
        Index = index;
        TypeId = typeId;
        TypeDescription = typeDescription;
        HelpText = helpText;
    }
}

internal sealed class CommandParameterDescription : ICommandParameterDescription
{
    public string Name { get; }
    public ulong Id { get; }
    public string Guid { get; }
    public int Index { get; }
    public string HelpText { get; }
    /// <summary>
    /// The internal setter lets assembly code replace the type after construction. TypeId has no
    /// setter, so it keeps its constructor value.
    /// </summary>
    public ITypeDescription TypeDescription { get; internal set; }
    public uint TypeId { get; }

    internal CommandParameterDescription(string name, string guid, int index, string helpText, uint typeId, ITypeDescription typeDescription)
    {
        Name = name;
        Guid = guid;
        Index = index;
        HelpText = helpText;
        // The constructor sets Id to 0 explicitly, so it always reads 0 whatever the interface
        // allows.
        Id = 0;
        TypeId = typeId;
        TypeDescription = typeDescription;
    }
}

internal sealed class CommandResultDescription : ICommandResultDescription
{
    public string Name { get; }
    public ulong Id { get; }
    public string Guid { get; }
    public int Index { get; }
    public string HelpText { get; }
    /// <summary>
    /// This setter works the same way as the one on CommandParameterDescription, and Id here is
    /// also fixed at 0.
    /// </summary>
    public ITypeDescription TypeDescription { get; internal set; }
    public uint TypeId { get; }

    internal CommandResultDescription(string name, string guid, int index, string helpText, uint typeId, ITypeDescription typeDescription)
    {
        Name = name;
        Guid = guid;
        Index = index;
        HelpText = helpText;
        Id = 0;
        TypeId = typeId;
        TypeDescription = typeDescription;
    }
}

internal sealed class CommandDescription : ICommandDescription
{
    public string Name { get; }
    public ulong Id { get; }
    public string Guid { get; }
    public string HelpText { get; }
    /// <summary>
    /// The dictionary is stored as passed and its keys are not checked against each parameter's
    /// Name. CommandSetInvoker and CommandSetDiagnostics look up bindings by the parameter's Name,
    /// not by this key.
    /// </summary>
    public IReadOnlyDictionary<string, ICommandParameterDescription> ParameterDescriptions { get; }
    public IReadOnlyDictionary<string, ICommandResultDescription> ResultDescriptions { get; }

    internal CommandDescription(
        string name,
        string guid,
        string helpText,
        IReadOnlyDictionary<string, ICommandParameterDescription> parameterDescriptions,
        IReadOnlyDictionary<string, ICommandResultDescription> resultDescriptions)
    {
        Name = name;
        Guid = guid;
        HelpText = helpText;
        Id = 0;
        ParameterDescriptions = parameterDescriptions;
        ResultDescriptions = resultDescriptions;
    }
}

internal sealed class CapabilityDescription : ICapabilityDescription
{
    public string Label { get; }
    public ulong Id { get; }
    public string Guid { get; }
    public string HelpText { get; }
    public IReadOnlyDictionary<int, ICapabilityParameterDescription> ConfigurationParameters { get; }
    public IReadOnlyDictionary<string, ICommandDescription> Commands { get; }

    // Not part of the ICapabilityDescription contract.
    internal CapabilityClass CapabilityClassType { get; }

    internal CapabilityDescription(
        string label,
        ulong id,
        string guid,
        string helpText,
        CapabilityClass capabilityClassType,
        IReadOnlyDictionary<string, ICommandDescription> commands)
    {
        Label = label;
        Id = id;
        Guid = guid;
        HelpText = helpText;
        CapabilityClassType = capabilityClassType;
        // ConfigurationParameters is always a new, empty dictionary, because the constructor takes
        // no configuration parameters.
        ConfigurationParameters = new Dictionary<int, ICapabilityParameterDescription>();
        Commands = commands;
    }
}

/// <summary>
/// This type has no Equals override. As a dictionary key under the default comparer, as in
/// CommandSetInvoker.InvokeAsync, it therefore matches only the same instance.
/// </summary>
internal sealed class CommandSetParameterDescription : ICommandSetParameterDescription
{
    public string Name { get; }
    public string Guid { get; } = string.Empty;
    public ulong Id { get; }
    public int Index { get; }
    public ITypeDescription TypeDescription { get; }

    internal CommandSetParameterDescription(string name, int index, ITypeDescription typeDescription)
    {
        Name = name;
        // This replaces the empty initializer with a new GUID on every construction. Two
        // parameters with the same name and index still get different Guids, and
        // CommandSetDiagnostics.GetReport tells set parameters apart by Guid.
        Guid = System.Guid.NewGuid().ToString();
        Index = index;
        TypeDescription = typeDescription;
    }
}

internal sealed class CommandSetVariableDescription : ICommandSetVariableDescription
{
    public string Name { get; }
    /// <summary>
    /// The type is read from SourceValue on each access, and it is null when SourceValue is null.
    /// </summary>
    public ITypeDescription TypeDescription => SourceValue?.TypeDescription;
    public IValueDescription SourceValue { get; }

    internal CommandSetVariableDescription(string name, IValueDescription sourceValue)
    {
        Name = name;
        SourceValue = sourceValue;
    }
}

internal sealed class TargetDescription : ITargetDescription
{
    public string FullQualifiedDomainName { get; }
    public string Label { get; }
    public ulong Id { get; }
    public string Guid { get; }
    public TargetClass Class { get; }
    public TargetOperatingSystem OperatingSystem { get; }
    /// <summary>
    /// The five bool flags are never assigned, so each one always reads false.
    /// </summary>
    public bool IsRemoteControllable { get; }
    public bool IsCompanionControllable { get; }
    public bool IsLocalControllable { get; }
    public bool IsBackgroundControllable { get; }
    public bool IsSingleton { get; }
    public IReadOnlyDictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>> CapabilityDescriptionsBySlot { get; }
    public IReadOnlyList<ICapabilityDescription> Capabilities { get; }

    internal TargetDescription(
        string name,
        ulong id,
        string guid,
        TargetClass targetClass,
        TargetOperatingSystem operatingSystem,
        IReadOnlyList<ICapabilityDescription> capabilities)
    {
        // The single name argument fills both FullQualifiedDomainName and Label.
        FullQualifiedDomainName = name;
        Label = name;
        Id = id;
        Guid = guid;
        Class = targetClass;
        OperatingSystem = operatingSystem;
        // The slot map is always empty. Capabilities are reachable only through the Capabilities
        // list.
        CapabilityDescriptionsBySlot = new Dictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>>();
        Capabilities = capabilities;
    }
}
