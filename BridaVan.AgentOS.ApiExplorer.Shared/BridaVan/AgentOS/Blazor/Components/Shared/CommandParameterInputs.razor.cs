/*
 * Holds editable text and an attribute choice for each parameter of the current command, and turns
 * them into typed values on request. OnParametersSet rebuilds both maps only when Command becomes
 * another instance, seeding them from InitialValues, InitialAttributes and finally
 * AutomationTargetId. Edits update the maps and raise OnChanged; a parent holding the component
 * calls BuildParameterValues or reads the raw maps, and Reset forces the next parameter pass to
 * rebuild.
 */
using BridaVan.AgentOS.Api;
using BridaVan.AgentOS.Automation;
using Microsoft.AspNetCore.Components;

namespace BridaVan.AgentOS.Blazor.Components.Shared;

public partial class CommandParameterInputs : ComponentBase
{
    private Dictionary<string, string> m_paramValues = [];
    private Dictionary<string, CommandParameterAttribute> m_paramAttributes = [];
    private ICommandDescription? m_lastCommand;

    [Parameter] public ICommandDescription? Command { get; set; }
    [Parameter] public long? AutomationTargetId { get; set; }
    [Parameter] public bool AllowAttributes { get; set; } = true;
    [Parameter] public IReadOnlyDictionary<string, string>? InitialValues { get; set; }
    [Parameter] public IReadOnlyDictionary<string, CommandParameterAttribute>? InitialAttributes { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    protected override void OnParametersSet()
    {
        // Only rebuild the inputs when the selected Command changes to a different instance.
        if (ReferenceEquals(Command, m_lastCommand))
        {
            return;
        }

        m_lastCommand = Command;
        // Keys come from the command's parameter descriptions; a null Command yields empty maps.
        m_paramValues = Command?.ParameterDescriptions.ToDictionary(kv => kv.Key, _ => string.Empty) ?? [];
        m_paramAttributes = Command?.ParameterDescriptions.ToDictionary(
            kv => kv.Key,
            _ => CommandParameterAttribute.Default) ?? [];

        // Apply external initial values if provided
        if (Command != null && InitialValues != null)
        {
            foreach (var kv in InitialValues)
            {
                // Entries whose key is not a parameter of this command are ignored.
                if (m_paramValues.ContainsKey(kv.Key))
                {
                    m_paramValues[kv.Key] = kv.Value;
                }
            }
        }

        // Apply external initial attributes if provided
        if (Command != null && InitialAttributes != null)
        {
            foreach (var kv in InitialAttributes)
            {
                if (m_paramAttributes.ContainsKey(kv.Key))
                {
                    m_paramAttributes[kv.Key] = kv.Value;
                }
            }
        }

        // Pre-populate AutomationTargetId if available
        if (Command != null && AutomationTargetId.HasValue &&
            m_paramValues.ContainsKey("AutomationTargetId"))
        {
            // Applied after InitialValues, so it overrides them: an initial "AutomationTargetId"
            // of "5" with AutomationTargetId 7 ends as "7".
            m_paramValues["AutomationTargetId"] = AutomationTargetId.Value.ToString();
        }
    }

    public IReadOnlyDictionary<ICommandParameterDescription, CommandParameterValue> BuildParameterValues()
    {
        var result = new Dictionary<ICommandParameterDescription, CommandParameterValue>();
        if (Command == null) return result;

        foreach (var paramDesc in Command.ParameterDescriptions.Values)
        {
            // Lookups use paramDesc.Name; a name absent from the maps gives empty text and the
            // Default attribute, as happens after Reset until the next parameter pass.
            var raw = m_paramValues.GetValueOrDefault(paramDesc.Name, string.Empty);
            // With AllowAttributes false every value gets Default, whatever was chosen.
            var attribute = AllowAttributes
                ? m_paramAttributes.GetValueOrDefault(paramDesc.Name, CommandParameterAttribute.Default)
                : CommandParameterAttribute.Default;
            result[paramDesc] = new CommandParameterValue(ParameterConverter.Convert(raw, paramDesc), attribute);
        }

        return result;
    }

    /// <summary>
    /// These return the live dictionaries; a rebuild replaces them, so a reference kept across a
    /// Command change goes stale.
    /// </summary>
    public IReadOnlyDictionary<string, string> RawParameterValues => m_paramValues;
    public IReadOnlyDictionary<string, CommandParameterAttribute> RawParameterAttributes => m_paramAttributes;

    private static string AttributeLabel(CommandParameterAttribute attribute) =>
        attribute == CommandParameterAttribute.Default ? "- unattributed -" : attribute.ToString();

    private async Task OnInputAsync(string paramName, string value)
    {
        m_paramValues[paramName] = value;
        await OnChanged.InvokeAsync();
    }

    private async Task OnAttributeChangedAsync(string paramName, ChangeEventArgs e)
    {
        // Text that does not parse as an attribute leaves the stored choice as it is and raises no
        // OnChanged.
        if (Enum.TryParse<CommandParameterAttribute>(e.Value?.ToString(), out var attr))
        {
            m_paramAttributes[paramName] = attr;
            await OnChanged.InvokeAsync();
        }
    }

    public void Reset()
    {
        m_paramValues.Clear();
        m_paramAttributes.Clear();
        // Clearing m_lastCommand makes the next OnParametersSet rebuild even when Command is the
        // same instance.
        m_lastCommand = null;
    }
}
