/*
 * Tests of the Invoke and CommandSets pages that render each page with bUnit against the AgentOS
 * server that ExplorerContext starts on a free port. Each test connects first, then drives the
 * page's selects, inputs and buttons through Fire, which finds the element again and retries when
 * a queued render replaced it. Outcomes are read from the rendered result box, from toast notices,
 * and from files in ExportedResults, CommandSetsDirectory and the message log. The base
 * constructor empties those folders, so the single-file assertions depend on each test starting
 * from nothing.
 */
using System.Text.Json;
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor;
using BridaVan.AgentOS.Blazor.Components.Pages;
using BridaVan.AgentOS.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.AgentOS.ApiExplorer.Tests;

public class InvokeAndCommandSetsTests : ExplorerContext
{
    /// <summary>
    /// The capability is chosen before the command, and each select is found again inside its own
    /// lambda so that a retry by Fire never reuses an element that a render has replaced.
    /// </summary>
    private static async Task Choose(IRenderedComponent<Invoke> page, string capability, string command)
    {
        await Fire(() => page.FindAll(".invoke-form select")[0].ChangeAsync(new ChangeEventArgs { Value = capability }));
        await Fire(() => page.FindAll(".invoke-form select")[1].ChangeAsync(new ChangeEventArgs { Value = command }));
    }

    /// <summary>
    /// The index counts .param-input elements in render order; for MoveTo, 0 is the first parameter
    /// and 1 the second.
    /// </summary>
    private static Task Type(IRenderedComponent<Invoke> page, int index, string value) =>
        Fire(() => page.FindAll(".param-input")[index].InputAsync(new ChangeEventArgs { Value = value }));

    private static string Result(IRenderedComponent<Invoke> page) => page.Find(".result-box").TextContent;

    [Fact]
    public async Task Invoke_shows_text_results_OK_errors_and_parameter_errors()
    {
        await ConnectAsync();
        IRenderedComponent<Invoke> page = Render<Invoke>();

        await Choose(page, "Keyboard", "TypeText");
        await Type(page, 0, "hello");
        // Pressing Enter on the form sends the command just as the send button does.
        await Fire(() => page.Find(".invoke-form").KeyDownAsync(new KeyboardEventArgs { Key = "Enter" }));
        page.WaitForAssertion(() => Assert.Equal("5", Result(page)));

        await Choose(page, "Mouse", "MoveTo");
        await Type(page, 0, "1");
        // "oops" cannot be parsed, so the page shows a parameter error, and the log check below
        // shows no MoveTo(1 message was logged; Single also requires exactly one log file.
        await Type(page, 1, "oops");
        await Fire(() => page.Find(".send-bar .btn-primary").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.StartsWith("Parameter error:", Result(page)));
        Assert.DoesNotContain("MoveTo(1", File.ReadAllText(Directory.GetFiles(LogsDirectory).Single()));

        // 999 parses but the server rejects it, so its Failed response message appears in the
        // result box after the error prefix.
        await Type(page, 1, "999");
        await Fire(() => page.Find(".send-bar .btn-primary").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.StartsWith("Error: InvalidOperationException: Command failed", Result(page)));
        Assert.Contains("outside the 160x120 screen", Result(page));

        // The capability is added on the renderer's dispatcher, as ConnectAsync does, because
        // SessionState changes re-render the page; Clipboard is not available to Choose until this
        // runs.
        await Renderer.Dispatcher.InvokeAsync(async () =>
        {
            await State.SelectCapabilityTargetAsync(State.ActiveTargetDescription!);
            await State.AddCapabilityAsync(State.SelectedCapabilityTargetAvailableCapabilities.Single(c => c.Label == "Clipboard"));
        });
        await Choose(page, "Clipboard", "SetClipboardText");
        await Type(page, 0, "copied");
        await Fire(() => page.Find(".send-bar .btn-primary").ClickAsync(new()));
        // A command that yields no value shows OK, so the clipboard text is checked on the
        // server's Machine directly.
        page.WaitForAssertion(() => Assert.Equal("OK", Result(page)));
        Assert.Equal("copied", Server.Machine.Execute("GetClipboardText", []).Results[0]);
        // The expected text is built with Environment.NewLine, so this check holds with either
        // line ending.
        Assert.Equal($"X: 1{Environment.NewLine}Y: 2", ResultFormatter.Format(new System.Numerics.Vector2(1, 2)));
    }

    [Fact]
    public async Task An_image_result_shows_as_a_bitmap_and_Save_Results_writes_it()
    {
        await ConnectAsync();
        IRenderedComponent<Invoke> page = Render<Invoke>();
        await Choose(page, "Screen", "GetScreenshot");
        await Fire(() => page.Find(".send-bar .btn-primary").ClickAsync(new()));
        // The src must be a BMP data URL; the range below strips that prefix to decode the image
        // bytes that were shown.
        page.WaitForAssertion(() => Assert.StartsWith("data:image/bmp;base64,Qk", page.Find(".result-image").GetAttribute("src")));
        byte[] shown = Convert.FromBase64String(page.Find(".result-image").GetAttribute("src")!["data:image/bmp;base64,".Length..]);

        await Fire(() => page.Find(".result-actions .btn-primary").ClickAsync(new()));
        // Single holds only because the constructor deleted ExportedResults, so this save is the
        // only file there.
        string saved = Assert.Single(Directory.GetFiles(ExportedResults));
        Assert.EndsWith("_GetScreenshot.bmp", saved);
        Assert.Equal(shown, File.ReadAllBytes(saved));
        // 160 × 120 × 4 is 76,800, so the shown bitmap must be larger than four bytes for every
        // pixel of the 160x120 screen.
        Assert.True(shown.Length > 160 * 120 * 4);
    }

    /// <summary>
    /// Adds the chosen command with the given values to the draft through the params section's
    /// button.
    /// </summary>
    private static async Task Compose(IRenderedComponent<CommandSets> page, string capability, string command, params string[] values)
    {
        await Choose(page, capability, command, values);
        await Fire(() => page.Find(".params-section .btn").ClickAsync(new()));
    }

    private static async Task Choose(IRenderedComponent<CommandSets> page, string capability, string command, params string[] values)
    {
        await Fire(() => page.FindAll(".compose-bar select")[0].ChangeAsync(new ChangeEventArgs { Value = capability }));
        await Fire(() => page.FindAll(".compose-bar select")[1].ChangeAsync(new ChangeEventArgs { Value = command }));
        for (int i = 0; i < values.Length; i++)
        {
            // A copy for this iteration, so the lambda, which Fire may run several times, reads
            // this iteration's value.
            int index = i;
            await Fire(() => page.FindAll(".param-input")[index].InputAsync(new ChangeEventArgs { Value = values[index] }));
        }
    }

    [Fact]
    public async Task A_composed_set_is_saved_listed_offered_and_sent_from_Invoke_with_its_values()
    {
        await ConnectAsync();
        IRenderedComponent<CommandSets> page = Render<CommandSets>();
        // The list hint appears once the empty library has loaded.
        page.WaitForAssertion(() => page.Find(".command-sets-list .hint"));

        await Choose(page, "Mouse", "MoveTo", "7", "8");
        // The attribute must be set between choosing and adding, which is why this test clicks the
        // add button itself instead of calling Compose.
        await Fire(() => page.Find(".param-attribute-select").ChangeAsync(new ChangeEventArgs { Value = "CoordinateX" }));
        await Fire(() => page.Find(".params-section .btn").ClickAsync(new()));
        await Compose(page, "Screen", "GetScreenSize");
        Assert.Equal(2, page.FindAll(".draft-row").Count);
        await Fire(() => page.Find("input[placeholder='MyCommandSet']").InputAsync(new ChangeEventArgs { Value = "MoveAndMeasure" }));
        await Fire(() => page.Find(".draft-section .btn-primary").ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Contains("Saved command set 'MoveAndMeasure'.", Notices(NoticeKind.Success)));
        Assert.Contains("MoveTo, GetScreenSize", page.Find(".command-sets-list .list-row").TextContent);
        PredefinedCommandSetDefinition preset = Assert.Single(State.AvailablePresets);
        // The saved preset stores the parameter's attribute inside its JSON value for X.
        Assert.Equal("CoordinateX", preset.Commands[0].ParameterValues["X"].GetProperty("attribute").GetString());

        IRenderedComponent<Invoke> invoke = Render<Invoke>();
        await Fire(() => invoke.Find(".preset-bar select").ChangeAsync(new ChangeEventArgs { Value = "MoveAndMeasure" }));
        await Fire(() => invoke.Find(".preset-bar .btn-primary").ClickAsync(new()));
        // A multi-command result is labelled per command, and the Vector2 lines may be separated
        // by any whitespace, hence the \s+ in the pattern.
        invoke.WaitForAssertion(() => Assert.StartsWith("MoveTo:", invoke.Find(".result-box").TextContent));
        Assert.Matches(@"X: 7\s+Y: 8", invoke.Find(".result-box").TextContent);
        Assert.Contains("GetScreenSize:", invoke.Find(".result-box").TextContent);

        await Fire(() => invoke.Find(".result-actions .btn-primary").ClickAsync(new()));
        using JsonDocument saved = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(ExportedResults))));
        // Saving a result from a command set writes one JSON object.
        Assert.Equal(JsonValueKind.Object, saved.RootElement.ValueKind);
    }

    [Fact]
    public async Task The_library_shows_missing_commands_refuses_an_empty_name_and_deletes_after_the_confirm()
    {
        await ConnectAsync();
        // The library is written directly, and since this context never added Clipboard,
        // GetClipboardText is absent on the active target.
        CommandSetLibrary library = await State.LoadCommandSetLibraryAsync();
        await library.SaveAsync("Clip", new PredefinedCommandSetDefinition
        {
            Commands = [new() { CommandName = "GetClipboardText" }, new() { CommandName = "GetScreenSize" }],
        });
        IRenderedComponent<CommandSets> page = Render<CommandSets>();
        page.WaitForAssertion(() => Assert.Contains("Missing on the active target: GetClipboardText", page.Find(".missing-commands").TextContent));

        await Compose(page, "Keyboard", "GetKeyboardLayout");
        // With the name left empty the save is refused, and the folder still holds only the Clip
        // file.
        await Fire(() => page.Find(".draft-section .btn-primary").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Save failed: CommandSet name must not be empty.", Notices(NoticeKind.Error)));
        Assert.Single(Directory.GetFiles(SessionState.CommandSetsDirectory));

        // "x" fails to parse, so nothing is added and the draft keeps just the GetKeyboardLayout
        // row.
        await Compose(page, "Mouse", "MoveTo", "x", "1");
        Assert.Contains(Notices(NoticeKind.Error), n => n.StartsWith("Parameter error:"));
        Assert.Single(page.FindAll(".draft-row"));

        // The click's task is discarded; the delete only happens after the modal's destructive
        // button is pressed, and then the folder is empty.
        _ = page.Find(".command-sets-list .btn").ClickAsync(new());
        page.WaitForAssertion(() => page.Find(".modal-panel"));
        await Fire(() => page.Find(".modal-actions .btn-destructive").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Deleted 'Clip'.", Notices(NoticeKind.Success)));
        Assert.Empty(Directory.GetFiles(SessionState.CommandSetsDirectory));
    }
}
