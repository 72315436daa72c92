namespace BridaVan.AgentOS.Automation;

/// <summary>A saved target setup: the file format number and the one target it describes.</summary>
public sealed record TargetSetupFile(int FormatVersion, TargetSetupEntry Target);

/// <summary>A target's identity and the capabilities it holds.</summary>
public sealed record TargetSetupEntry(
    string FullQualifiedDomainName,
    string Label,
    string Guid,
    TargetClass Class,
    TargetOperatingSystem OperatingSystem,
    IReadOnlyList<CapabilitySetupEntry> Capabilities);

/// <summary>A capability by GUID, with the Configure values recorded for it (parameter name → text), if any.</summary>
public sealed record CapabilitySetupEntry(
    string Guid,
    string Label,
    IReadOnlyDictionary<string, string>? ConfigureValues);
