namespace BridaVan.AgentOS.Automation;

// ── Command set: a sequence of command invocations ────────────────────────────

/// <summary>
/// An ordered batch of command invocations and the plumbing between them.
/// </summary>
public interface ICommandSet
{
    string Name { get; }

    /// <summary>
    /// Parameters are positional; see ICommandSetParameterDescription.Index.
    /// </summary>
    IReadOnlyList<ICommandSetParameterDescription> Parameters { get; }
    IReadOnlyList<ICommandSetVariableDescription> Variables { get; }
    IReadOnlyList<IInvocationDescription> Invocations { get; }

    /// <summary>
    /// Declares a positional command set input parameter.
    /// </summary>
    Task<ICommandSetParameterDescription> AddParameter(string name, ITypeDescription parameterType, CancellationToken ct = default);

    /// <summary>
    /// Appends an invocation of <paramref name="commandDescription"/> to this set.
    /// </summary>
    Task<IInvocationDescription> AddCommand(ICommandDescription commandDescription, bool autoBindParameters = true, CancellationToken ct = default);

    /// <summary>
    /// Adds a named variable whose source is the given value description.
    /// </summary>
    Task<ICommandSetVariableDescription> AddVariable(string name, IValueDescription valueDescription, CancellationToken ct = default);
}
