using BridaVan.AgentOS.Api;
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.StandIn;

namespace BridaVan.AgentOS.Tests;

/// <summary>A fresh AgentOS stand-in on a free port, and a Session connected to it over the native connector.</summary>
public sealed class Connected : IAsyncDisposable
{
    public AgentOSServer Server { get; private init; } = null!;
    public Session Session { get; private init; } = null!;

    public static async Task<Connected> StartAsync()
    {
        Runtime.Initialize();
        AgentOSServer server = new(0);
        return new Connected { Server = server, Session = await Session.ConnectAsync("localhost", server.Port) };
    }

    public async Task<ITarget> LocalhostAsync() =>
        Session.GetTarget((await Session.GetAllTargetDescriptions()).Single(t => t.FullQualifiedDomainName == "localhost"));

    public async ValueTask DisposeAsync()
    {
        await Session.DisposeAsync();
        await Server.DisposeAsync();
    }
}
