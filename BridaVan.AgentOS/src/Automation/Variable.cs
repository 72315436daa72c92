/*
 * Holds a mutable, possibly null value alongside the type description it was created with.
 */
namespace BridaVan.AgentOS.Automation
{
    public sealed class Variable
    {
        public ITypeDescription TypeDescription { get; }

        public object? Value { get; set; }

        public Variable(ITypeDescription typeDescription, object? value = null)
        {
            TypeDescription = typeDescription;
            Value = value;
        }
    }
}
