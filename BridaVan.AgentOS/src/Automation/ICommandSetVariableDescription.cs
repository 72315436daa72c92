namespace BridaVan.AgentOS.Automation
{
    public interface ICommandSetVariableDescription
    {

        /// <summary>
        /// The variable's name within its command set.
        /// </summary>
        string Name { get; }

        ITypeDescription TypeDescription { get; }

        /// <summary>Source value reference: literal, or script-argument /
        /// variable / result.
        /// </summary>
        IValueDescription SourceValue { get; }

    }
}
