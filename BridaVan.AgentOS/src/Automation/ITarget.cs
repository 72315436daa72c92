/*
 * Contract for one target: list, add, remove or exchange its capabilities, and invoke either a
 * whole command set or a single command. Parameter values are keyed by the description objects
 * themselves, so callers pass descriptions taken from the set or command being invoked. The setup
 * import uses a handle of this kind to add capabilities and to run their Configure commands.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BridaVan.AgentOS.Automation
{
    public interface ITarget
    {
        //--- capabilities (invoking functions)-

        ITargetDescription Description { get; }

        /// <summary>
        /// The setup export and import call this with both filters left at Undefined and treat the
        /// result as the target's current capabilities.
        /// </summary>
        Task<IEnumerable<ICapabilityDescription>> GetCapabilities(
            CapabilityClass capabilityClass = CapabilityClass.Undefined,
            CapabilitySlot capabilitySlot = CapabilitySlot.Undefined,
            CancellationToken ct = default);
        /// <summary>
        /// The setup import ignores the returned description and reads the capability again later
        /// from a fresh listing.
        /// </summary>
        Task<ICapabilityDescription> AddCapabilityAsync(ICapabilityDescription description, CancellationToken ct = default);

        Task RemoveCapabilityAsync(ICapabilityDescription description, CancellationToken ct = default);

        Task<ICapabilityDescription> ExchangeCapabilityAsync(ICapabilityDescription current, ICapabilityDescription replacement, CancellationToken ct = default);

        Task<IReadOnlyList<ICapabilityDescription>> GetAvailableCapabilityDescriptions(CancellationToken ct = default);


        //--- command set (sequence) invocation ---

        Task<InvocationResult> InvokeAsync(
            ICommandSet commandSet,
            IReadOnlyDictionary<ICommandSetParameterDescription, CommandParameterValue> parameterValues,
            CancellationToken ct = default);

        //--- single command invocation ---

        Task<InvocationResult> InvokeCommandAsync(
            ICommandDescription commandDescription,
            IReadOnlyDictionary<ICommandParameterDescription, CommandParameterValue> parameterValues,
            CancellationToken ct = default);
    }
}
