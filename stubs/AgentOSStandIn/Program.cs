// Stand-in for the AgentOS application (see stubs/README.md). Usage: AgentOSStandIn [port] (default 7700).
using BridaVan.AgentOS.StandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 7700;
await using AgentOSServer server = new(port);
Console.WriteLine($"AgentOS stand-in listening on 127.0.0.1:{server.Port}. Press Ctrl+C to stop.");
TaskCompletionSource stopped = new();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
