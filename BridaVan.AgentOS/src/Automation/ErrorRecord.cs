namespace BridaVan.AgentOS.Automation;

/// <summary>
/// An error recorder entry.
/// </summary>
public sealed record ErrorRecord(string Message, string Detail, System.Exception Exception);
