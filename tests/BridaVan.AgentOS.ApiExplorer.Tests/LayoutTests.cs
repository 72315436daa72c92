/*
 * Drives the MainLayout top bar against the shared test server. It covers connecting and
 * disconnecting through the same button, a refused connection and a lost one, picking the active
 * target and toggling the theme. Each test renders the layout and acts on its markup. It then
 * checks the rendered elements together with the shared State, the notices and the message log
 * file, and waits wherever the effect arrives asynchronously.
 */
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor;
using BridaVan.AgentOS.Blazor.Components.Layout;
using BridaVan.AgentOS.Tests;
using Microsoft.AspNetCore.Components;

namespace BridaVan.AgentOS.ApiExplorer.Tests;

/// <summary>The top bar: connect, disconnect, the active target, the theme, the notices and the message log.</summary>
public class LayoutTests : ExplorerContext
{
    /// <summary>
    /// MainLayout needs a Body fragment, so a one-word text body is passed in; the tests only look
    /// at the top bar around it.
    /// </summary>
    private IRenderedComponent<MainLayout> RenderLayout() =>
        Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => b.AddContent(0, "body"))));

    [Fact]
    public async Task Connect_loads_the_targets_and_writes_the_message_log_then_Disconnect_clears_them()
    {
        IRenderedComponent<MainLayout> layout = RenderLayout();
        layout.Find("#port").Change(Server.Port.ToString());
        // The first button in the top bar connects here, and once connected the same button
        // disconnects at the second click below.
        await layout.Find(".top-bar .btn").ClickAsync(new());

        // Connecting finishes after the click returns, so the check is retried until the connected
        // dot appears.
        layout.WaitForAssertion(() => Assert.NotNull(layout.Find(".status-dot-connected")));
        Assert.Equal("localhost", layout.Find("#active-target option").TextContent);
        Assert.Equal("localhost", State.ActiveTargetDescription!.FullQualifiedDomainName);
        Assert.Contains($"Connected to localhost:{Server.Port}.", Notices(NoticeKind.Success));
        // Exactly one log file is expected in the logs folder; Single throws if connecting wrote
        // none or several.
        string log = File.ReadAllText(Directory.GetFiles(LogsDirectory).Single());
        Assert.Contains("-> 1 Request (Done) StartSession(", log);
        Assert.Contains("AutomationTargetAllGetJson()", log);
        Assert.Contains("Response (Done)", log);

        await layout.Find(".top-bar .btn").ClickAsync(new());
        layout.WaitForAssertion(() => Assert.NotNull(layout.Find(".status-dot-disconnected")));
        Assert.Empty(State.Targets);
        Assert.Null(State.ActiveTargetDescription);
    }

    [Fact]
    public async Task A_refused_connection_is_an_error_notice_that_stays_while_others_go()
    {
        IRenderedComponent<MainLayout> layout = RenderLayout();
        // The port is set on State directly and the server is then disposed, so the connect
        // attempt finds nothing listening.
        State.Port = Server.Port;
        await Server.DisposeAsync();
        // An informational toast is shown first so the test can see the two kinds of notice behave
        // differently.
        Toasts.Show("passing", NoticeKind.Info);
        await layout.Find(".top-bar .btn").ClickAsync(new());

        Assert.False(State.IsConnected);
        Assert.Contains("Connect failed: CreateConnectorClient returned a null handle", Assert.Single(Notices(NoticeKind.Error)));
        Assert.Equal(2, layout.FindAll(".toast").Count);
        // Within 15 seconds the info toast goes away on its own while the error toast stays; only
        // its close button removes it.
        layout.WaitForAssertion(() => Assert.Single(layout.FindAll(".toast")), TimeSpan.FromSeconds(15));
        Assert.NotNull(layout.Find(".toast-error"));
        layout.Find(".toast-close").Click();
        Assert.Empty(layout.FindAll(".toast"));
    }

    [Fact]
    public async Task A_lost_connection_turns_the_page_to_disconnected_with_a_notice_and_a_log_entry()
    {
        IRenderedComponent<MainLayout> layout = RenderLayout();
        await ConnectAsync();
        // Stopping the server after a good connect makes the session lose its link without any
        // click on the page.
        await Server.DisposeAsync();

        layout.WaitForAssertion(() => Assert.NotNull(layout.Find(".status-dot-disconnected")), TimeSpan.FromSeconds(10));
        Assert.Contains("Lost connection to the native application.", Notices(NoticeKind.Error));
        Assert.Empty(State.Targets);
        Assert.Contains("Disconnected: BridaVan.AgentOS.Automation.ConnectionLostException",
            File.ReadAllText(Directory.GetFiles(LogsDirectory).Single()));
    }

    [Fact]
    public async Task Choosing_the_active_target_points_the_Invoke_state_at_it()
    {
        IRenderedComponent<MainLayout> layout = RenderLayout();
        await ConnectAsync();
        await Renderer.Dispatcher.InvokeAsync(() => State.AddTargetAsync(new NewTarget("second", Guid.NewGuid().ToString())));
        // Set beforehand so the assert below proves that changing the active target clears the
        // Invoke page's capability choice.
        State.InvokeSelectedCapabilityLabel = "Screen";
        ITargetDescription second = State.Targets.Single(t => t.FullQualifiedDomainName == "second");

        // The new target is chosen by passing its Id, as text, as the select's value.
        await layout.Find("#active-target").ChangeAsync(new ChangeEventArgs { Value = second.Id.ToString() });

        Assert.Equal("second", State.ActiveTargetDescription!.FullQualifiedDomainName);
        // The added target has no capabilities, so the list is empty and the AutomationTarget flag
        // is false.
        Assert.Empty(State.ActiveTargetCapabilities);
        Assert.False(State.ActiveTargetHasAutomationTargetCapability);
        Assert.Equal(string.Empty, State.InvokeSelectedCapabilityLabel);
    }

    [Fact]
    public async Task The_theme_toggle_asks_the_browser_and_shows_the_new_theme()
    {
        IRenderedComponent<MainLayout> layout = RenderLayout();
        await layout.Find(".theme-toggle").ClickAsync(new());
        // After one click the label reads Dark, the theme just switched to.
        Assert.Equal("Dark", layout.Find(".theme-toggle span").TextContent);
    }
}
