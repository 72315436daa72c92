/*
 * Lays out the app shell, reflecting the shared SessionState in the connect button, status dot and
 * active-target picker, and tracking the theme through JS interop. OnInitialized subscribes to
 * State.Changed and seeds the selected target id, OnStateChanged re-syncs it and schedules a
 * re-render, and Dispose unsubscribes. The API version is computed once from the Automation
 * assembly and cached statically.
 */
using System.Reflection;

using BridaVan.AgentOS.Blazor.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BridaVan.AgentOS.Blazor.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private static readonly string s_apiVersion = ResolveApiVersion();

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private SessionState State { get; set; } = null!;

    private string m_selectedActiveTargetId = string.Empty;
    private string m_theme = "light";

    private string ApiVersion => s_apiVersion;
    private bool CanSelectActiveTarget => State.IsConnected && State.Targets.Count > 0;

    private string ConnectionButtonText
    {
        get
        {
            // Connecting is checked first, so the in-progress label wins whatever IsConnected
            // says.
            if (State.IsConnecting) return "Connecting…";
            if (!State.IsConnected) return "Connect";

            return "Disconnect";
        }
    }

    private string ConnectionDotClass
    {
        get
        {
            if (State.IsConnecting) return "status-dot-connecting";
            if (!State.IsConnected) return "status-dot-disconnected";

            return "status-dot-connected";
        }
    }

    protected override void OnInitialized()
    {
        State.Changed += OnStateChanged;
        m_selectedActiveTargetId = State.ActiveTargetDescription?.Id.ToString() ?? string.Empty;
    }

    private void OnStateChanged()
    {
        m_selectedActiveTargetId = State.ActiveTargetDescription?.Id.ToString() ?? string.Empty;
        // The event may fire outside the renderer's synchronization context, so the re-render goes
        // through InvokeAsync; the task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // JS interop is unavailable before the first render, and finishing OnAfterRenderAsync
            // does not re-render by itself, hence the explicit StateHasChanged.
            m_theme = await JS.InvokeAsync<string>("themeInterop.getCurrent");
            StateHasChanged();
        }
    }

    private async Task ToggleThemeAsync()
    {
        m_theme = await JS.InvokeAsync<string>("themeInterop.toggle");
    }

    private static string ResolveApiVersion()
    {
        var informational = typeof(Automation.Session).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (informational == null)
        {
            informational = typeof(Automation.Session).Assembly.GetName().Version?.ToString()
                            ?? "unknown";
        }

        // Drops build metadata after '+', so "1.4.0+abc123" becomes "1.4.0"; text without '+',
        // including "unknown", is returned unchanged.
        var plusIndex = informational.IndexOf('+');
        return plusIndex >= 0 ? informational[..plusIndex] : informational;
    }

    private async Task ToggleConnectionAsync()
    {
        if (State.IsConnected)
        {
            await State.DisconnectAsync();
        }
        else
        {
            await State.ConnectAsync();
        }
    }

    private async Task OnActiveTargetChangedAsync(ChangeEventArgs e)
    {
        var newIdString = e.Value?.ToString() ?? string.Empty;
        m_selectedActiveTargetId = newIdString;

        // Clearing the picker records the empty selection but leaves the session's active target
        // untouched.
        if (string.IsNullOrEmpty(newIdString))
        {
            return;
        }

        // Matches on the string form of Id, as stored in m_selectedActiveTargetId; an id with no
        // matching target is ignored.
        var target = State.Targets.FirstOrDefault(t => t.Id.ToString() == newIdString);
        if (target != null)
        {
            await State.SetActiveTargetAsync(target);
        }
    }

    public void Dispose()
    {
        State.Changed -= OnStateChanged;
    }
}
