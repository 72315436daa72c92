/*
 * Finds a capability's configuration command. It first tries the exact name "Configure" plus the
 * capability label, and otherwise accepts the one command whose name starts with "Configure".
 */
using System;
using System.Collections.Generic;

namespace BridaVan.AgentOS.Automation;

public static class CapabilityConfigurationExtensions
{
    private const string ConfigurePrefix = "Configure";

    public static bool TryGetConfigureCommand(this ICapabilityDescription capability,
        out ICommandDescription command)
    {
        // Capability-specific configuration command (e.g. "ConfigureKeyboard").
        string expectedName = ConfigurePrefix + capability.Label;
        if (capability.Commands.TryGetValue(expectedName, out ICommandDescription? expected))
        {
            command = expected;
            return true;
        }

        // Otherwise accept a command starting with the prefix only if it is unambiguously the
        // capability's only "Configure*" command.
        ICommandDescription? match = null;
        int matchCount = 0;
        foreach (KeyValuePair<string, ICommandDescription> entry in capability.Commands)
        {
            // The prefix test is case-sensitive. With ConfigureA and ConfigureB and no exact
            // match, matchCount is 2 and the method returns false.
            if (entry.Key.StartsWith(ConfigurePrefix, StringComparison.Ordinal))
            {
                match = entry.Value;
                matchCount++;
            }
        }

        if (matchCount == 1)
        {
            command = match!;
            return true;
        }

        // On failure the out value is null despite its non-nullable type, so callers must check
        // the return value first.
        command = null!;
        return false;
    }
}
