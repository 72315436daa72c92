/*
 * Converts target setup files to and from indented camelCase JSON, builds one from a live target,
 * and applies one to a session. Import runs in three phases: reject any class but Desktop and find
 * or add the target by GUID; skip each capability whose GUID exists or add a bare description,
 * recording the result in a mutable builder; then run the Configure command of each just-added
 * capability that carries values. Pending-configure records share those builders, so the last
 * phase updates outcomes already listed before they are copied into immutable records. Add and
 * configure errors land in the outcome tree, while session lookups and capability listings are not
 * wrapped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.AgentOS.Api;

namespace BridaVan.AgentOS.Automation;

/// <summary>JSON serializer for <see cref="TargetSetupFile"/>.</summary>
public static class TargetSetupSerializer
{
    /// <summary>
    /// A new options instance per call, with identical settings for writing and reading, so a file
    /// round-trips; the enum converter writes names, e.g. Class as "Desktop" rather than 1.
    /// </summary>
    private static JsonSerializerOptions CreateOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string ToJson(TargetSetupFile file) => JsonSerializer.Serialize(file, CreateOptions());

    /// <summary>
    /// A JSON text of null deserializes to null and becomes InvalidOperationException here;
    /// malformed JSON throws from the serializer itself.
    /// </summary>
    public static TargetSetupFile FromJson(string json) =>
        JsonSerializer.Deserialize<TargetSetupFile>(json, CreateOptions())
        ?? throw new InvalidOperationException("Target setup file is empty or invalid.");

    /// <summary>
    /// Describes an existing target's identity and its current capabilities, into a serializable file. The
    /// optional <paramref name="configureValuesByCapabilityGuid"/> maps a capability's GUID to its Configure
    /// parameter values (parameter name → value); re-initializing such a capability at setup-import time
    /// needs them re-supplied, so they are included in the export.
    /// </summary>
    public static async Task<TargetSetupFile> ExportAsync(
        Session session,
        ITargetDescription targetDescription,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? configureValuesByCapabilityGuid = null,
        CancellationToken ct = default)
    {
        var target = session.GetTarget(targetDescription);
        // Both filters stay at Undefined, which the import also uses to list a target's current
        // capabilities.
        var capabilities = await target.GetCapabilities(ct: ct).ConfigureAwait(false);
        var capabilityEntries = capabilities.Select(cap =>
        {
            IReadOnlyDictionary<string, string>? configureValues = null;
            // When no map is given, or it lacks this GUID, configureValues stays null and the
            // entry carries no Configure values.
            configureValuesByCapabilityGuid?.TryGetValue(cap.Guid, out configureValues);
            return new CapabilitySetupEntry(cap.Guid, cap.Label, configureValues);
        }).ToList();

        var targetEntry = new TargetSetupEntry(
            targetDescription.FullQualifiedDomainName,
            targetDescription.Label,
            targetDescription.Guid,
            targetDescription.Class,
            targetDescription.OperatingSystem,
            capabilityEntries);

        // A file holds a single target entry, read back as file.Target on import.
        return new TargetSetupFile(1, targetEntry);
    }

    /// <summary>
    /// Applies a setup file to a connected agentOS: adds the target (by GUID) if absent, adds each capability
    /// (by GUID) if absent, and — for every capability that was just added — re-initializes it by running its
    /// Configure command with the recorded values. Existing targets/capabilities are left untouched. Returns a
    /// per-target result tree explaining what was added, skipped, or failed.
    /// </summary>
    public static Task<TargetImportOutcome> ImportAsync(Session session, string json, CancellationToken ct = default) =>
        ImportAsync(session, FromJson(json), ct);

    public static async Task<TargetImportOutcome> ImportAsync(Session session, TargetSetupFile file, CancellationToken ct = default)
    {
        var entry = file.Target;
        // Fetched before the class check, so even a rejected file queries the session once.
        var existingTargets = await session.GetAllTargetDescriptions(ct).ConfigureAwait(false);

        // Returns at once with an empty capability list; no target or capability is added for a
        // non-Desktop class.
        if (entry.Class != TargetClass.Desktop)
        {
            return new TargetImportOutcome(
                entry.FullQualifiedDomainName, entry.Guid, ImportOutcomeStatus.Failed,
                $"Unsupported target class '{entry.Class}' — only TargetClass.Desktop can be added over the wire today.",
                []);
        }

        // ── Target: add by GUID, or reuse if already present ────────────────
        var existingTarget = FindTargetByGuid(existingTargets, entry.Guid);
        ITargetDescription targetDescription;
        ImportOutcomeStatus targetStatus;
        // A reused target still has every capability entry from the file checked against it; only
        // the target itself is marked Skipped.
        if (existingTarget is not null)
        {
            targetDescription = existingTarget;
            targetStatus = ImportOutcomeStatus.Skipped;
        }
        else
        {
            // Id 0 and an empty capability list; the file's capabilities are added one by one
            // afterwards.
            var newTarget = new TargetDescription(
                entry.FullQualifiedDomainName,
                id: 0,
                entry.Guid,
                entry.Class,
                entry.OperatingSystem,
                []);
            try
            {
                targetDescription = await session.TryAddTargetAsync(newTarget, ct).ConfigureAwait(false);
                targetStatus = ImportOutcomeStatus.Added;
            }
            catch (Exception ex)
            {
                // A failed target add ends the import: no capability entry is attempted and the
                // outcome lists none.
                return new TargetImportOutcome(entry.FullQualifiedDomainName, entry.Guid, ImportOutcomeStatus.Failed, ex.Message, []);
            }
        }

        // ── Capabilities: add each by GUID, or reuse if already present ─────
        var target = session.GetTarget(targetDescription);
        // This snapshot is not refreshed inside the loop, so a GUID listed twice in the file is
        // attempted twice, the second add meeting whatever the agentOS does with a duplicate.
        var currentCapabilities = await target.GetCapabilities(ct: ct).ConfigureAwait(false);

        var capabilityBuilders = new List<CapabilityOutcomeBuilder>();
        var pendingConfigure = new List<PendingConfigure>();

        foreach (var capEntry in entry.Capabilities)
        {
            var existingCapability = FindCapabilityByGuid(currentCapabilities, capEntry.Guid);
            if (existingCapability is not null)
            {
                capabilityBuilders.Add(new CapabilityOutcomeBuilder(capEntry.Guid, capEntry.Label, ImportOutcomeStatus.Skipped, ConfigureOutcome.NotAttempted));
                continue;
            }

            // Only label and GUID come from the file; id is 0, help text empty, class Undefined
            // and the command map empty.
            var newCapability = new CapabilityDescription(
                capEntry.Label,
                id: 0,
                capEntry.Guid,
                helpText: string.Empty,
                CapabilityClass.Undefined,
                new Dictionary<string, ICommandDescription>());

            CapabilityOutcomeBuilder builder;
            try
            {
                // The returned description is discarded; the Configure command is looked up later
                // from a fresh capability listing.
                await target.AddCapabilityAsync(newCapability, ct).ConfigureAwait(false);
                builder = new CapabilityOutcomeBuilder(capEntry.Guid, capEntry.Label, ImportOutcomeStatus.Added, ConfigureOutcome.NotAttempted);
            }
            catch (Exception ex)
            {
                // A failed add records the exception message and the loop moves on to the next
                // entry; such a capability is never configured.
                builder = new CapabilityOutcomeBuilder(capEntry.Guid, capEntry.Label, ImportOutcomeStatus.Failed, ConfigureOutcome.NotAttempted, ex.Message);
            }
            capabilityBuilders.Add(builder);

            // Only a capability the agentOS itself didn't already have can need re-configuring here.
            if (builder.Status is ImportOutcomeStatus.Added && capEntry.ConfigureValues is { Count: > 0 })
                pendingConfigure.Add(new PendingConfigure(targetDescription.Guid, capEntry.Guid, capEntry.ConfigureValues, builder));
        }

        // ── Re-initialize newly added capabilities by running their Configure command ─
        if (pendingConfigure.Count > 0)
        {
            // Targets are re-read once for all pending capabilities, and each Configure command
            // then runs in turn, in file order.
            var freshTargets = await session.GetAllTargetDescriptions(ct).ConfigureAwait(false);
            foreach (var pending in pendingConfigure)
                await ApplyConfigureAsync(session, freshTargets, pending, ct).ConfigureAwait(false);
        }

        // Built only after the configure phase, so Configure and Detail changes made through
        // shared builders are included.
        var capabilityOutcomes = capabilityBuilders
            .Select(b => new CapabilityImportOutcome(b.Guid, b.Label, b.Status, b.Configure, b.Detail))
            .ToList();

        // Detail stays null here; failures inside the capabilities surface through HasFailures.
        return new TargetImportOutcome(entry.FullQualifiedDomainName, entry.Guid, targetStatus, Detail: null, capabilityOutcomes);
    }

    /// <summary>
    /// Records the Configure result on the pending builder instead of throwing for value conversion
    /// or invocation errors; the target lookup and capability listing run outside its try block.
    /// </summary>
    private static async Task ApplyConfigureAsync(
        Session session,
        IReadOnlyList<ITargetDescription> freshTargets,
        PendingConfigure pending,
        CancellationToken ct)
    {
        var freshTarget = FindTargetByGuid(freshTargets, pending.TargetGuid);
        if (freshTarget is null)
        {
            pending.Builder.Configure = ConfigureOutcome.Failed;
            pending.Builder.Detail = "Could not re-resolve target after adding capability.";
            return;
        }

        var freshTargetHandle = session.GetTarget(freshTarget);
        var freshCapabilities = await freshTargetHandle.GetCapabilities(ct: ct).ConfigureAwait(false);
        var freshCapability = FindCapabilityByGuid(freshCapabilities, pending.CapabilityGuid);

        // A capability missing from the fresh listing and one without a usable Configure command
        // both get the same failure text.
        if (freshCapability is null || !freshCapability.TryGetConfigureCommand(out var configureCommand) || configureCommand is null)
        {
            pending.Builder.Configure = ConfigureOutcome.Failed;
            pending.Builder.Detail = "No Configure command found for this capability.";
            return;
        }

        try
        {
            // Keyed by the parameter descriptions of this very Configure command, as
            // InvokeCommandAsync expects.
            var parameterValues = new Dictionary<ICommandParameterDescription, CommandParameterValue>();
            foreach (var parameter in configureCommand.ParameterDescriptions.Values)
            {
                // This parameter is never read from the file; for a target with Id 7 it receives 7
                // as a long.
                if (parameter.Name == "AutomationTargetId")
                {
                    // Not part of the setup file — always bound to the (newly added) target's own id.
                    parameterValues[parameter] = new CommandParameterValue((long)freshTarget.Id, CommandParameterAttribute.Default);
                    continue;
                }

                // Every other parameter needs a value in the file; the first missing one throws,
                // is caught below, and no command is sent. File values naming no parameter are
                // ignored.
                if (!pending.Values.TryGetValue(parameter.Name, out var textValue))
                    throw new InvalidOperationException($"Missing configuration value for parameter '{parameter.Name}'.");

                // Converted using the parameter's own description.
                parameterValues[parameter] = new CommandParameterValue(
                    ParameterConverter.Convert(textValue, parameter), CommandParameterAttribute.Default);
            }

            // Succeeded is set once the call returns without throwing.
            await freshTargetHandle.InvokeCommandAsync(configureCommand, parameterValues, ct).ConfigureAwait(false);
            pending.Builder.Configure = ConfigureOutcome.Succeeded;
        }
        catch (Exception ex)
        {
            // Detail takes the exception message, e.g. the missing-value text or a conversion
            // error.
            pending.Builder.Configure = ConfigureOutcome.Failed;
            pending.Builder.Detail = ex.Message;
        }
    }

    /// <summary>
    /// Matches on parsed GUID values, so "0f8fad5b-d9cb-469f-a165-70867728950e" finds an item whose
    /// GUID is the same text in upper case. Unparsable requested text returns null without
    /// scanning, items with unparsable GUIDs are passed over, and the first match wins.
    /// </summary>
    private static T? FindByGuid<T>(IEnumerable<T> items, string guidText, Func<T, string> guidSelector) where T : class
    {
        if (!Guid.TryParse(guidText, out var requestedGuid))
            return null;
        return items.FirstOrDefault(item => Guid.TryParse(guidSelector(item), out var itemGuid) && itemGuid == requestedGuid);
    }

    private static ITargetDescription? FindTargetByGuid(IEnumerable<ITargetDescription> targets, string guidText) =>
        FindByGuid(targets, guidText, target => target.Guid);

    private static ICapabilityDescription? FindCapabilityByGuid(IEnumerable<ICapabilityDescription> capabilities, string guidText) =>
        FindByGuid(capabilities, guidText, capability => capability.Guid);

    /// <summary>Mutable in-progress outcome for one capability, turned into an immutable <see cref="CapabilityImportOutcome"/> when building the target's result.</summary>
    private sealed class CapabilityOutcomeBuilder(string guid, string label, ImportOutcomeStatus status, ConfigureOutcome configure, string? detail = null)
    {
        public string Guid { get; } = guid;
        public string Label { get; } = label;
        /// <summary>
        /// Fixed when created; only Configure and Detail change afterwards, during the configure
        /// phase.
        /// </summary>
        public ImportOutcomeStatus Status { get; } = status;
        public ConfigureOutcome Configure { get; set; } = configure;
        /// <summary>
        /// For a failed add this holds the add error; for an added capability it may later hold the
        /// configure error.
        /// </summary>
        public string? Detail { get; set; } = detail;
    }

    /// <summary>
    /// Carries what the configure phase needs; Builder is the same instance kept in the outcome
    /// list, so writes through it reach the final result.
    /// </summary>
    private sealed class PendingConfigure(
        string targetGuid,
        string capabilityGuid,
        IReadOnlyDictionary<string, string> values,
        CapabilityOutcomeBuilder builder)
    {
        /// <summary>
        /// The GUID of the target as found or returned by the add, used to find it again in the
        /// refreshed list.
        /// </summary>
        public string TargetGuid { get; } = targetGuid;
        public string CapabilityGuid { get; } = capabilityGuid;
        public IReadOnlyDictionary<string, string> Values { get; } = values;
        public CapabilityOutcomeBuilder Builder { get; } = builder;
    }
}
