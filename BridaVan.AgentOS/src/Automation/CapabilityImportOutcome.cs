namespace BridaVan.AgentOS.Automation;

/// <summary>
/// How a single target or capability was handled during a setup import.
/// </summary>
public enum ImportOutcomeStatus
{
    /// <summary>Newly added from the setup file.</summary>
    Added,

    /// <summary>Already present (matched by GUID); left untouched.</summary>
    Skipped,

    /// <summary>Could not be added or configured; see <see cref="TargetImportOutcome.Detail"/> / <see cref="CapabilityImportOutcome.Detail"/>.</summary>
    Failed,
}

/// <summary>What happened when applying a capability's configure values onto a capability that was just added.</summary>
public enum ConfigureOutcome
{
    /// <summary>Nothing to do — no configure values in the setup file, or the capability was already present (not re-configured).</summary>
    NotAttempted,
    /// <summary>
    /// The capability was just added and its Configure command ran with every required value
    /// without throwing.
    /// </summary>
    Succeeded,
    /// <summary>
    /// Set when the Configure command could not be found, a value was missing or unconvertible, or
    /// the invocation threw; the reason goes to Detail.
    /// </summary>
    Failed,
}

/// <summary>Per-capability result line for an import.</summary>
public sealed record CapabilityImportOutcome(
    string Guid,
    string Label,
    ImportOutcomeStatus Status,
    ConfigureOutcome Configure,
    string? Detail);

/// <summary>Per-target result line for an import, incl. each of its capabilities.</summary>
public sealed record TargetImportOutcome(
    string FullQualifiedDomainName,
    string Guid,
    ImportOutcomeStatus Status,
    string? Detail,
    IReadOnlyList<CapabilityImportOutcome> Capabilities)
{
    /// <summary>True iff this target or any of its capabilities ended up <see cref="ImportOutcomeStatus.Failed"/> or had a failed configure.</summary>
    public bool HasFailures() =>
        Status == ImportOutcomeStatus.Failed || Capabilities.Any(c => c.Status == ImportOutcomeStatus.Failed || c.Configure == ConfigureOutcome.Failed);
}
