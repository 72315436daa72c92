/*
 * Describes a target parameter by name, numeric id, GUID, index and help text.
 */
using System;

namespace BridaVan.AgentOS.Automation
{
    public interface ITargetParameterDescription
    {
        string Name { get; }
        ulong Id { get; }

        string Guid { get; }
        int Index { get; }
        string HelpText { get; }


    }
}
