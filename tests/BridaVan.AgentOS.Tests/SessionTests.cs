/*
 * Runs Session against a live connection opened by the Connected helper and checks the full round
 * trip. It covers listing targets with resolved types, invoking single commands and command sets,
 * error answers, and adding and removing targets and capabilities. It also covers a lost
 * connection and a refused one. Most tests dispose the connection through await using; the
 * disconnect test disposes by hand because it stops the server itself.
 */
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Tests;

/// <summary>Through the real chain: Session over NativeConnector and the native stand-in, to the AgentOS stand-in.</summary>
public class SessionTests
{
    [Fact]
    public async Task Targets_are_listed_with_capabilities_commands_and_resolved_types()
    {
        await using Connected c = await Connected.StartAsync();
        // The connected application offers exactly one target.
        ITargetDescription target = Assert.Single(await c.Session.GetAllTargetDescriptions());
        Assert.Equal(TargetClass.Desktop, target.Class);
        Assert.Equal(["AutomationTarget", "Screen", "Keyboard", "Mouse"], target.Capabilities.Select(x => x.Label));
        Assert.True(target.Capabilities.HasAutomationTargetCapability());
        // Capability 1 is Screen, from the label order above.
        ICommandDescription screenshot = target.Capabilities[1].Commands["GetScreenshot"];
        ITypeDescription image = screenshot.ResultDescriptions["Image"].TypeDescription;
        Assert.Equal(FundamentalValueType.Object, image.ValueType);
        // Image is an Object type whose members Width, Height and Pixels come back in this order.
        Assert.Equal(["Width", "Height", "Pixels"], image.VariableDescriptions!.Select(v => v.Name));
        Assert.Equal(FundamentalValueType.Integer, target.Capabilities[1].Commands["ConfigureScreen"].ParameterDescriptions["Width"].TypeDescription.ValueType);
    }

    [Fact]
    public async Task A_command_is_invoked_and_its_results_come_back()
    {
        await using Connected c = await Connected.StartAsync();
        ITarget target = await c.LocalhostAsync();
        ICapabilityDescription keyboard = (await target.GetCapabilities(CapabilityClass.Input)).First(x => x.Label == "Keyboard");
        ICommandDescription typeText = keyboard.Commands["TypeText"];
        // héllo gives 5, its count of characters rather than of UTF-8 bytes, which would be 6.
        InvocationResult typed = await target.InvokeCommandAsync(typeText,
            new Dictionary<ICommandParameterDescription, CommandParameterValue> { [typeText.ParameterDescriptions["Text"]] = new("héllo") });
        Assert.Equal(5L, typed.Value);
        // A single-command invocation reports just that command as invoked.
        Assert.Same(typeText, Assert.Single(typed.InvokedCommands));

        ICommandDescription size = (await target.GetCapabilities()).First(x => x.Label == "Screen").Commands["GetScreenSize"];
        InvocationResult sized = await target.InvokeCommandAsync(size, new Dictionary<ICommandParameterDescription, CommandParameterValue>());
        // The screen is 160 by 120, returned as longs.
        Assert.Equal(new object[] { 160L, 120L }, sized.Value);
    }

    [Fact]
    public async Task A_command_set_gives_one_slot_per_command_with_results()
    {
        await using Connected c = await Connected.StartAsync();
        ITarget target = await c.LocalhostAsync();
        ICapabilityDescription[] capabilities = [.. await target.GetCapabilities()];
        CommandSet set = new("MoveAndMeasure");
        // AddCommand binds MoveTo's X and Y to set parameters, reached through ParameterBindings
        // below; GetScreenSize takes no parameters, so the set is invocable.
        IInvocationDescription move = await set.AddCommand(capabilities.First(x => x.Label == "Mouse").Commands["MoveTo"]);
        await set.AddCommand(capabilities.First(x => x.Label == "Screen").Commands["GetScreenSize"]);
        Assert.True(set.IsInvocable());
        Dictionary<ICommandSetParameterDescription, CommandParameterValue> values = new()
        {
            [move.ParameterBindings["X"]] = new(3L), [move.ParameterBindings["Y"]] = new(4L),
        };
        InvocationResult result = await target.InvokeAsync(set, values);
        // The result holds one slot per command in order: MoveTo's slot wraps its 3 and 4 in a
        // further list, and GetScreenSize's holds the plain size.
        Assert.Equal(new object[] { new object[] { new object[] { 3L, 4L } }, new object[] { 160L, 120L } }, result.Value);
        Assert.Equal(["MoveTo", "GetScreenSize"], result.InvokedCommands.Select(x => x.Name));
    }

    [Fact]
    public async Task An_error_answer_fails_the_call_with_its_message()
    {
        await using Connected c = await Connected.StartAsync();
        ITarget target = await c.LocalhostAsync();
        ICommandDescription moveTo = (await target.GetCapabilities()).First(x => x.Label == "Mouse").Commands["MoveTo"];
        // An X of 500 lies outside the 160x120 screen, so the answer is an error.
        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => target.InvokeCommandAsync(moveTo,
            new Dictionary<ICommandParameterDescription, CommandParameterValue>
            {
                [moveTo.ParameterDescriptions["X"]] = new(500L), [moveTo.ParameterDescriptions["Y"]] = new(1L),
            }));
        Assert.Contains("outside the 160x120 screen", error.Message);
        // An error answer fails only the call; the session stays connected.
        Assert.True(c.Session.IsConnected);
    }

    [Fact]
    public async Task Targets_and_capabilities_are_added_exchanged_and_removed()
    {
        await using Connected c = await Connected.StartAsync();
        string guid = Guid.NewGuid().ToString();
        ITargetDescription added = await c.Session.TryAddTargetAsync(new NewTarget("box.example", guid));
        Assert.Equal("box.example", added.FullQualifiedDomainName);
        Assert.Empty(added.Capabilities);
        // A second target with the same Guid is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.Session.TryAddTargetAsync(new NewTarget("again", guid)));

        ITarget target = c.Session.GetTarget(added);
        IReadOnlyList<ICapabilityDescription> available = await target.GetAvailableCapabilityDescriptions();
        // A new target is offered five capabilities to add.
        Assert.Equal(5, available.Count);
        ICapabilityDescription clipboardOffer = available.Single(x => x.Label == "Clipboard");
        // Offered Guids are braced, upper-case hexadecimal.
        Assert.Matches("^\\{[0-9A-F-]{36}\\}$", clipboardOffer.Guid);

        ICapabilityDescription clipboard = await target.AddCapabilityAsync(clipboardOffer);
        Assert.Contains("SetClipboardText", clipboard.Commands.Keys);
        // Exchanging replaces Clipboard with Mouse, leaving Mouse as the only capability.
        ICapabilityDescription mouse = await target.ExchangeCapabilityAsync(clipboard, available.Single(x => x.Label == "Mouse"));
        Assert.Equal(["Mouse"], (await target.GetCapabilities()).Select(x => x.Label));
        await target.RemoveCapabilityAsync(mouse);
        Assert.Empty(await target.GetCapabilities());

        await c.Session.RemoveTargetAsync(added);
        // After the removal only the original target is left.
        Assert.Single(await c.Session.GetAllTargetDescriptions());
    }

    [Fact]
    public async Task A_stopped_application_raises_Disconnected_and_fails_later_calls()
    {
        Connected c = await Connected.StartAsync();
        TaskCompletionSource<ErrorRecord> lost = new();
        // The record is captured through a TaskCompletionSource so the test can wait for the event
        // with a timeout.
        c.Session.Disconnected += record => lost.TrySetResult(record);
        // Stopping the server is what cuts the connection; the session itself is not disposed
        // first.
        await c.Server.DisposeAsync();
        ErrorRecord record = await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<ConnectionLostException>(record.Exception);
        Assert.False(c.Session.IsConnected);
        // Calls after the loss fail with the same exception type the event carried.
        await Assert.ThrowsAsync<ConnectionLostException>(() => c.Session.GetAllTargetDescriptions());
        await c.Session.DisposeAsync();
    }

    [Fact]
    public async Task A_refused_connection_throws()
    {
        using System.Net.Sockets.TcpListener probe = new(System.Net.IPAddress.Loopback, 0);
        // Binding port 0 lets the system pick a free port, which is read and then released, so
        // nothing listens on it when Session connects.
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A refused connect comes out as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Session.ConnectAsync("localhost", port));
    }
}
