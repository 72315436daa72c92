/*
 * Reports whether any capability in a sequence carries a fixed GUID. The comparison is
 * case-insensitive text matching, so braces and hyphens must match the constant's format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaVan.AgentOS.Automation;

public static class AutomationTargetCapabilityDetection
{
    private const string AutomationTargetCapabilityGuid = "{A56E1389-03D1-479B-AFB0-6F58330DBD43}";

    public static bool HasAutomationTargetCapability(this IEnumerable<ICapabilityDescription> capabilities)
    {
        return capabilities.Any(capability =>
            string.Equals(capability.Guid, AutomationTargetCapabilityGuid, StringComparison.OrdinalIgnoreCase));
    }
}
