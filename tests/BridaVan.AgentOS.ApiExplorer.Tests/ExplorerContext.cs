using BridaVan.AgentOS.Blazor;
using BridaVan.AgentOS.Blazor.Services;
using BridaVan.AgentOS.StandIn;
using Microsoft.Extensions.DependencyInjection;

// The pages share the storage folders beside the test binaries, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaVan.AgentOS.ApiExplorer.Tests;

/// <summary>
/// A bUnit context with the services BlazorAppHost registers, the real SessionState, and an AgentOS
/// stand-in on a free port; the storage folders start empty.
/// </summary>
public class ExplorerContext : BunitContext
{
    public AgentOSServer Server { get; } = new(0);
    public string LogsDirectory { get; } = Path.Combine(Path.GetTempPath(), "bridavan-ui-logs", Guid.NewGuid().ToString("N"));
    public FileMessageLog MessageLog { get; }

    public ExplorerContext()
    {
        foreach (string folder in new[] { SessionState.CommandSetsDirectory, SessionState.TargetSetupsDirectory, ExportedResults })
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }

        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        BridaVan.AgentOS.Api.Runtime.Initialize();
        MessageLog = new FileMessageLog(LogsDirectory);
        BridaVan.AgentOS.Diagnostics.Logging.SetMessageLogHandler(MessageLog);
        Services.AddScoped<ToastService>();
        Services.AddScoped<SessionState>();
        Services.AddSingleton(MessageLog);
        JSInterop.Setup<string>("themeInterop.getCurrent").SetResult("light");
        JSInterop.Setup<string>("themeInterop.toggle").SetResult("dark");
    }

    public static string ExportedResults => Path.Combine(AppContext.BaseDirectory, "ExportedResults");

    public SessionState State => Services.GetRequiredService<SessionState>();
    public ToastService Toasts => Services.GetRequiredService<ToastService>();

    public IEnumerable<string> Notices(NoticeKind kind) => Toasts.Toasts.Where(t => t.Kind == kind).Select(t => t.Message);

    /// <summary>Connects the session as the top bar's Connect does.</summary>
    public async Task ConnectAsync()
    {
        State.Port = Server.Port;
        await Renderer.Dispatcher.InvokeAsync(State.ConnectAsync);
        Assert.True(State.IsConnected, string.Join("; ", Notices(NoticeKind.Error)));
    }

    /// <summary>
    /// Finds an element and triggers its event again when a render that SessionState's Changed queued
    /// replaced the element in between.
    /// </summary>
    public static async Task Fire(Func<Task> findAndTrigger)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await findAndTrigger();
                return;
            }
            catch (Bunit.Rendering.UnknownEventHandlerIdException) when (attempt < 5)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>xunit disposes synchronously; SessionState is only async-disposable.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        else
        {
            base.Dispose(disposing);
        }
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        BridaVan.AgentOS.Diagnostics.Logging.UnsetMessageLogHandler();
        MessageLog.Dispose();
        await Server.DisposeAsync();
    }
}
