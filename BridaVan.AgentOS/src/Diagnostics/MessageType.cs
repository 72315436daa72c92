/*
 * Lists the kinds a diagnostics message can be.
 */
namespace BridaVan.AgentOS.Diagnostics;

public enum MessageType
{
    /// <summary>
    /// Value zero, so the enum's default.
    /// </summary>
    Empty,
    Request,
    Response
}
