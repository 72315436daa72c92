namespace BridaVan.AgentOS.Automation;

public interface IInvocationDescription
{
    /// <summary>
    /// The command this invocation runs.
    /// </summary>
    ICommandDescription Command { get; }

    /// <summary>
    /// Bindings: command parameter name → command set parameter name.
    /// <para>
    /// Args are resolved automatically by location: input command parameters to
    /// command set parameters (by <see cref="ICommandSetParameterDescription.Guid"/>),
    /// input command parameters to variables, output command parameters to
    /// result buffers. <c>Bind</c> exists to let the caller override
    /// that default matching, not as something to call routinely.
    /// </para>
    /// </summary>
    IReadOnlyDictionary<string, ICommandSetParameterDescription> ParameterBindings { get; }

    /// <summary>Override the automatic binding — matches parameter by name.</summary>
    void Bind(ICommandParameterDescription commandParameter, ICommandSetParameterDescription setParameter);
}
