// Stand-in for the AgentOS application (see stubs/README.md): serves the machine over TCP on
// 127.0.0.1, several connections at once.
using System.Net;
using System.Net.Sockets;

namespace BridaVan.AgentOS.StandIn;

public sealed class AgentOSServer : IAsyncDisposable
{
    private readonly TcpListener m_listener;
    private readonly CancellationTokenSource m_stop = new();
    private readonly List<TcpClient> m_clients = [];
    private readonly Task m_acceptLoop;
    private long m_nextSessionId = 1;

    public Machine Machine { get; } = new();

    public int Port { get; }

    /// <summary>Listens on 127.0.0.1 at the port; 0 picks a free one.</summary>
    public AgentOSServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
        m_acceptLoop = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!m_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await m_listener.AcceptTcpClientAsync(m_stop.Token);
            }
            catch (Exception) when (m_stop.IsCancellationRequested)
            {
                return;
            }
            lock (m_clients) m_clients.Add(client);
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        Guid session = Guid.Empty;
        NetworkStream stream = client.GetStream();
        try
        {
            while (await Wire.ReadAsync(stream, m_stop.Token) is { } request)
            {
                object? result;
                int state = WireMessage.Done;
                try
                {
                    if (request.Commands.Count == 1 && request.Commands[0].Name == "StartSession")
                    {
                        session = Guid.NewGuid();
                        result = new object?[] { Interlocked.Increment(ref m_nextSessionId) - 1, session };
                    }
                    else if (request.Session != session || session == Guid.Empty)
                    {
                        throw new CommandException("The message does not carry this connection's session GUID.");
                    }
                    else
                    {
                        result = Run(request);
                    }
                }
                catch (CommandException e)
                {
                    (state, result) = (WireMessage.Failed, e.Message);
                }
                byte[] frame = Wire.Frame(new WireMessage(request.Session, request.Id, WireMessage.Response, state, request.SetName, [], result));
                await stream.WriteAsync(frame, m_stop.Token);
            }
        }
        catch (Exception) when (m_stop.IsCancellationRequested || client.Connected == false)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// A set named after its only command gives that command's value (or its results' array when
    /// several); any other set gives one slot per command that declares results.
    /// </summary>
    private object? Run(WireMessage request)
    {
        List<(object?[] Results, int Declared)> outcomes = [];
        foreach ((string name, object?[] parameters) in request.Commands)
        {
            outcomes.Add(name is "StartExecution" or "StopExecution" or "EndSession" ? ([], 0) : Machine.Execute(name, parameters));
        }
        if (request.Commands.Count == 1 && request.Commands[0].Name == request.SetName)
        {
            (object?[] results, int declared) = outcomes[0];
            return declared switch { 0 => null, 1 => results[0], _ => results };
        }
        return outcomes.Where(o => o.Declared > 0).Select(o => (object?)o.Results).ToArray();
    }

    /// <summary>Stops listening and closes every connection.</summary>
    public async ValueTask DisposeAsync()
    {
        m_stop.Cancel();
        m_listener.Stop();
        lock (m_clients)
        {
            foreach (TcpClient client in m_clients) client.Dispose();
        }
        await m_acceptLoop;
    }
}
