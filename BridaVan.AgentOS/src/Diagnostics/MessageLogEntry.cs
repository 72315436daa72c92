namespace BridaVan.AgentOS.Diagnostics;

/// <summary>
/// Represents a log entry for a message.
/// </summary>
/// <param name="Id">The identifier of the message.</param>
/// <param name="MessageType">The type of the message.</param>
/// <param name="Status">The status of the message.</param>
/// <param name="Content">The content of the message.</param>
/// <remarks>
/// Request and Response entries are separate because IDs are not guaranteed to match 1:1.
/// Example: The setSelector(xyz) is placed by the client before the provider implementation handled setTarget(abc).
/// </remarks>
/// <seealso cref="MessageType"/>
public sealed record MessageLogEntry(
  uint Id,
  MessageType MessageType,
  MessageState Status,
  string Content
);
