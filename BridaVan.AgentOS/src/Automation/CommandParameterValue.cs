using System;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Lightweight, client-friendly description of a command parameter value.
/// </summary>
public readonly struct CommandParameterValue
{
    /// <summary>
    /// Value is boxed; its runtime type decides how it is sent.
    /// </summary>
    public CommandParameterValue(object value, CommandParameterAttribute attribute = CommandParameterAttribute.Default)
    {
        Value = value;
        Attribute = attribute;
    }

    public object Value { get; }

    public CommandParameterAttribute Attribute { get; }
}
