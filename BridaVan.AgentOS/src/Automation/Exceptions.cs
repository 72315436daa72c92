using System;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Base exception for all AgentOS automation errors. Typed subclasses allow consumers to handle
/// specific failure modes (connection loss, timeouts) with precise <c>catch</c> filters.
/// </summary>
public class AgentOSException : Exception
{
    /// <summary>
    /// Base type lets callers catch every AgentOS failure with one handler.
    /// </summary>
    public AgentOSException(string message) : base(message)
    {
    }

    public AgentOSException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when the connection to the agent has been lost.
/// </summary>
public sealed class ConnectionLostException : AgentOSException
{
    public ConnectionLostException(string message) : base(message)
    {
    }

    public ConnectionLostException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when a command did not complete within the client's request timeout.
/// </summary>
public sealed class RequestTimedOutException : AgentOSException
{
    public RequestTimedOutException(string message) : base(message)
    {
    }
}
