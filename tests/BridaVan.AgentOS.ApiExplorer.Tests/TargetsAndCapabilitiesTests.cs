/*
 * Exercises the Targets and Capabilities pages end to end against the connected test server. It
 * covers adding, removing, exporting and importing targets, the warning banner for a target
 * without the AutomationTarget capability, and adding, exchanging, configuring and removing
 * capabilities. Each test connects first, renders the page and works its inputs and buttons. It
 * then waits for the success or error notice before checking the list rows, State and the server's
 * machine. State calls made outside the page go through the renderer's dispatcher while the
 * component is rendered.
 */
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor;
using BridaVan.AgentOS.Blazor.Components.Pages;
using BridaVan.AgentOS.Tests;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.AgentOS.ApiExplorer.Tests;

public class TargetsAndCapabilitiesTests : ExplorerContext
{
    /// <summary>
    /// Finds the list row whose text contains the name; Single throws when no row matches or when
    /// the name is part of two rows' text, as 'box' would be of 'box.example'.
    /// </summary>
    private static AngleSharp.Dom.IElement Row(IRenderedComponent<Targets> page, string name) =>
        page.FindAll(".list-row").Single(r => r.TextContent.Contains(name));

    [Fact]
    public async Task Targets_page_adds_on_Enter_refuses_an_empty_name_and_removes_after_the_confirm()
    {
        await ConnectAsync();
        IRenderedComponent<Targets> page = Render<Targets>();
        // With the name input still empty the add button is disabled.
        Assert.True(page.Find(".add-target-form .btn-primary").HasAttribute("disabled"));

        await Fire(() => page.Find("input[placeholder='com.example.MyApp']").InputAsync(new ChangeEventArgs { Value = "box.example" }));
        // Pressing Enter on the form adds the target; no button is clicked.
        await Fire(() => page.Find(".add-target-form").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" }));
        page.WaitForAssertion(() => Assert.Contains("Added 'box.example'.", Notices(NoticeKind.Success)));
        Assert.Equal(2, page.FindAll(".list-row").Count);
        // The form was left on its default class, which gives a Desktop target.
        Assert.Equal(TargetClass.Desktop, State.Targets[1].Class);

        // The click's handler waits for the dialog, so it is not awaited here.
        _ = Row(page, "box.example").QuerySelector("button")!.ClickAsync(new());
        page.WaitForAssertion(() => page.Find(".modal-panel"));
        // The last button in the dialog's actions confirms the removal.
        await page.FindAll(".modal-actions button").Last().ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Removed 'box.example'.", Notices(NoticeKind.Success)));
        Assert.Single(page.FindAll(".list-row"));
    }

    [Fact]
    public async Task A_target_exported_with_its_configure_values_is_imported_again_and_configured()
    {
        await ConnectAsync();
        // Builds a target 'box' with a Screen capability and recorded Width 33 and Height 22, the
        // values the export is expected to carry.
        await Renderer.Dispatcher.InvokeAsync(() => State.AddTargetAsync(new NewTarget("box", Guid.NewGuid().ToString())));
        ITargetDescription box = State.Targets.Single(t => t.FullQualifiedDomainName == "box");
        await Renderer.Dispatcher.InvokeAsync(async () =>
        {
            await State.SelectCapabilityTargetAsync(box);
            await State.AddCapabilityAsync(State.SelectedCapabilityTargetAvailableCapabilities.Single(c => c.Label == "Screen"));
        });
        State.RecordConfigureValues(State.SelectedCapabilityTargetCapabilities[0].Guid,
            new Dictionary<string, string> { ["Width"] = "33", ["Height"] = "22" });
        IRenderedComponent<Targets> page = Render<Targets>();

        // The second button in the row exports the target to the setup library.
        await Row(page, "box").QuerySelectorAll("button")[1].ClickAsync(new());
        page.WaitForAssertion(() => Assert.Contains("Exported 'box' to the target setup library.", Notices(NoticeKind.Success)));
        // The target is removed before import, so the import has to create it again.
        await Renderer.Dispatcher.InvokeAsync(() => State.RemoveTargetAsync(box));
        await Fire(() => page.Find(".import-bar select").ChangeAsync(new ChangeEventArgs { Value = "box" }));
        await Fire(() => page.Find(".import-bar .btn-primary").ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Contains("Imported 'box'.", Notices(NoticeKind.Success)));
        ITargetDescription imported = State.Targets.Single(t => t.FullQualifiedDomainName == "box");
        // The imported target keeps the exported Guid.
        Assert.Equal(box.Guid, imported.Guid);
        Assert.Equal(["Screen"], imported.Capabilities.Select(c => c.Label));
        // The server's machine reports 33 by 22, so the recorded configure values were sent again
        // during the import.
        Assert.Equal(new object[] { 33L, 22L }, Server.Machine.Execute("GetScreenSize", []).Results);
    }

    [Fact]
    public async Task Import_of_a_setup_whose_configure_fails_tells_of_the_partial_failure()
    {
        await ConnectAsync();
        // A setup whose Keyboard entry has a Layout of a single space; configuring it fails while
        // the target itself can still be added.
        TargetSetupFile file = new(1, new TargetSetupEntry("bad", "bad", Guid.NewGuid().ToString(), TargetClass.Desktop,
            TargetOperatingSystem.Linux, [new CapabilitySetupEntry("{7D2A4C6E-1F3B-4A85-B9C7-5E8D0F2A4B61}", "Keyboard", new Dictionary<string, string> { ["Layout"] = " " })]));
        await (await State.LoadTargetSetupLibraryAsync()).SaveAsync("bad", file);
        IRenderedComponent<Targets> page = Render<Targets>();

        await Fire(() => page.Find(".import-bar select").ChangeAsync(new ChangeEventArgs { Value = "bad" }));
        await Fire(() => page.Find(".import-bar .btn-primary").ClickAsync(new()));

        // The failure shows as an error notice, yet the target stays in the list.
        page.WaitForAssertion(() => Assert.Contains("Imported 'bad' with some failures.", Notices(NoticeKind.Error)));
        Assert.Contains(State.Targets, t => t.FullQualifiedDomainName == "bad");
    }

    [Fact]
    public async Task The_warning_banner_shows_when_the_active_target_lacks_AutomationTargetCapability()
    {
        await ConnectAsync();
        IRenderedComponent<Targets> page = Render<Targets>();
        // The connected localhost target has the AutomationTarget capability, so there is no
        // banner at first.
        Assert.Empty(page.FindAll(".capability-warning"));
        await Renderer.Dispatcher.InvokeAsync(() => State.AddTargetAsync(new NewTarget("bare", Guid.NewGuid().ToString())));
        await Renderer.Dispatcher.InvokeAsync(() => State.SetActiveTargetAsync(State.Targets[1]));
        // Making a target without capabilities active brings up the hard warning.
        page.WaitForAssertion(() => Assert.NotNull(page.Find(".capability-warning-hard")));
    }

    [Fact]
    public async Task Capabilities_page_adds_exchanges_configures_and_removes()
    {
        await ConnectAsync();
        IRenderedComponent<Capabilities> page = Render<Capabilities>();
        // Finds a capability item by the exact text of its name column.
        AngleSharp.Dom.IElement Item(string label) => page.FindAll(".capability-item").Single(i => i.QuerySelector(".capability-col-name")!.TextContent == label);

        // The active target starts with four capabilities: AutomationTarget, Screen, Keyboard and
        // Mouse.
        page.WaitForAssertion(() => Assert.Equal(4, page.FindAll(".capability-item").Count));

        await Fire(() => Item("Mouse").QuerySelector("select")!.ChangeAsync(new ChangeEventArgs { Value = "Clipboard" }));
        await Fire(() => Item("Mouse").QuerySelector(".capability-col-exchange-button")!.ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Exchanged 'Mouse' for 'Clipboard'.", Notices(NoticeKind.Success)));
        // Clipboard now sits where Mouse was, fourth in the list.
        Assert.Equal(["AutomationTarget", "Screen", "Keyboard", "Clipboard"], State.ActiveTargetCapabilities.Select(c => c.Label));

        await Fire(() => page.Find(".add-capability-bar select").ChangeAsync(new ChangeEventArgs { Value = "Mouse" }));
        await Fire(() => page.Find(".add-capability-bar .btn-primary").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Added 'Mouse'.", Notices(NoticeKind.Success)));
        // Mouse can be added back since it is no longer installed, giving five items.
        Assert.Equal(5, page.FindAll(".capability-item").Count);
        Assert.Contains(State.ActiveTargetCapabilities, c => c.Label == "Mouse");

        await Fire(() => Item("Keyboard").QuerySelector(".capability-col-configure")!.ClickAsync(new()));
        // The configure form's first input is prefilled with the active target's Id; the second
        // holds the Layout value.
        Assert.Equal(State.ActiveTargetDescription!.Id.ToString(), page.FindAll(".capability-configure-box input")[0].GetAttribute("value"));
        await Fire(() => page.FindAll(".capability-configure-box input")[1].InputAsync(new ChangeEventArgs { Value = "de-CH" }));
        await Fire(() => page.Find(".configure-form-actions .btn-primary").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Configured 'Keyboard'.", Notices(NoticeKind.Success)));
        Assert.Equal("de-CH", Server.Machine.Execute("GetKeyboardLayout", []).Results[0]);
        string keyboardGuid = State.ActiveTargetCapabilities.Single(c => c.Label == "Keyboard").Guid;
        // The applied values are also kept in State, keyed by the Keyboard capability's Guid.
        Assert.Equal(new Dictionary<string, string> { ["Layout"] = "de-CH" }, State.ConfigureValuesByCapabilityGuid[keyboardGuid]);

        await Fire(() => Item("Clipboard").QuerySelector(".capability-col-remove")!.ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Removed 'Clipboard'.", Notices(NoticeKind.Success)));
        // Removing Clipboard brings the count back to four.
        Assert.Equal(4, page.FindAll(".capability-item").Count);
    }
}
