namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Lightweight description of a single command inside a command set request.
/// </summary>
public readonly struct CommandEntry
{
    /// <summary>
    /// The parameter array is stored as given, not copied.
    /// </summary>
    public CommandEntry(string name, CommandParameterValue[] parameters)
    {
        Name = name;
        Parameters = parameters;
    }

    public string Name { get; }

    public CommandParameterValue[] Parameters { get; }
}
