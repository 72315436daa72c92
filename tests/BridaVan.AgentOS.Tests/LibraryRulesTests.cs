/*
 * Checks the building blocks that need no connection. These are parameter conversion from text,
 * parsing of capability information lists, building command sets from saved presets, command set
 * diagnostics, name checks for library files, and saving and loading command sets and target
 * setups on disk. Small factories build parameters, capabilities and commands with only the fields
 * these rules read. Each disk test works in its own new temporary folder.
 */
using System.Text.Json;
using BridaVan.AgentOS.Api;
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Tests;

/// <summary>The rules the jobs rest on, checked without a connection.</summary>
public class LibraryRulesTests
{
    /// <summary>
    /// Builds a parameter at the given index; a null type leaves it without a type description, the
    /// case where conversion passes the text through.
    /// </summary>
    private static CommandParameterDescription Parameter(string name, int index, FundamentalValueType? type) =>
        new(name, string.Empty, index, string.Empty, 0, type is { } t ? new TypeDescription(t) : null);

    /// <summary>
    /// Wraps the commands in an Input capability with a fresh braced Guid, keyed by command name so
    /// lookups by name work.
    /// </summary>
    private static CapabilityDescription Capability(string label, params ICommandDescription[] commands) =>
        new(label, 1, Guid.NewGuid().ToString("B"), string.Empty, CapabilityClass.Input, commands.ToDictionary(c => c.Name));

    /// <summary>
    /// A command with its parameters keyed by name and no results.
    /// </summary>
    private static CommandDescription Command(string name, params CommandParameterDescription[] parameters) =>
        new(name, string.Empty, string.Empty, parameters.ToDictionary(p => p.Name, p => (ICommandParameterDescription)p),
            new Dictionary<string, ICommandResultDescription>());

    /// <summary>
    /// A new folder path per call under the system temp path, so disk tests never see each other's
    /// files.
    /// </summary>
    private static string TemporaryDirectory() => Path.Combine(Path.GetTempPath(), "bridavan-tests", Guid.NewGuid().ToString("N"));

    [Fact]
    public void ParameterConverter_converts_by_the_parameters_value_type()
    {
        // Integer text becomes a long; bytes are read as base64, so AQI= gives 1 and 2.
        Assert.Equal(12L, ParameterConverter.Convert("12", Parameter("a", 0, FundamentalValueType.Integer)));
        Assert.Equal(new byte[] { 1, 2 }, ParameterConverter.Convert("AQI=", Parameter("b", 0, FundamentalValueType.Bytes)));
        // Without a type, or with Object, the text is returned unchanged.
        Assert.Equal("12", ParameterConverter.Convert("12", Parameter("c", 0, null)));
        Assert.Equal("12", ParameterConverter.Convert("12", Parameter("d", 0, FundamentalValueType.Object)));
        Assert.Equal("bytes (base64)", ParameterConverter.FriendlyTypeName(Parameter("e", 0, FundamentalValueType.Bytes)));
        // Text that does not parse for the type throws FormatException, for Integer and Guid
        // alike.
        Assert.Throws<FormatException>(() => ParameterConverter.Convert("x", Parameter("f", 0, FundamentalValueType.Integer)));
        Assert.Throws<FormatException>(() => ParameterConverter.Convert("nope", Parameter("g", 0, FundamentalValueType.Guid)));
    }

    [Fact]
    public void CapabilityInformationParsing_reads_plain_and_wrapped_lists_and_skips_malformed_entries()
    {
        Guid guid = Guid.NewGuid();
        // An entry is a five-item list of id, class, state, Guid and name; class 2 reads as Input
        // and state 1 as Ready.
        object?[] good = [7L, 2L, 1L, guid, "Mouse"];
        // The same entry with an int id is skipped, as is the bare string, so only good survives.
        object?[] intId = [7, 2L, 1L, guid, "Mouse"];
        CapabilityInformationParsing.Entry entry = Assert.Single(CapabilityInformationParsing.Parse(new object?[] { good, intId, "x" }));
        Assert.Equal((7L, CapabilityClass.Input, CapabilityState.Ready, guid, "Mouse"), (entry.Id, entry.Type, entry.State, entry.Guid, entry.Name));
        // A list holding one list of entries is unwrapped and read the same way.
        Assert.Single(CapabilityInformationParsing.Parse(new object?[] { new object?[] { good } }));
        Assert.Empty(CapabilityInformationParsing.Parse("not a list"));
        // Neither a non-list nor a list of plain numbers yields entries.
        Assert.Empty(CapabilityInformationParsing.Parse(new object?[] { 1L, 2L }));
    }

    [Fact]
    public async Task PredefinedCommandSetBuilder_converts_values_and_keeps_attributes()
    {
        CommandDescription move = Command("MoveTo", Parameter("X", 0, FundamentalValueType.Integer), Parameter("Y", 1, FundamentalValueType.Integer));
        CommandDescription send = Command("Send", Parameter("Id", 0, FundamentalValueType.Guid), Parameter("Data", 1, FundamentalValueType.Bytes),
            Parameter("Scale", 2, FundamentalValueType.Float));
        ICapabilityDescription[] installed = [Capability("Mouse", move), Capability("Net", send)];
        Guid id = Guid.NewGuid();
        // MoveTo's X is wrapped with the CoordinateX attribute and Y without one; Send gives Id as
        // Guid text and Data as base64 and leaves Scale out.
        PredefinedCommandSetDefinition preset = new()
        {
            Name = "p",
            Commands =
            [
                new() { CommandName = "MoveTo", ParameterValues = new Dictionary<string, JsonElement>
                {
                    ["X"] = PredefinedCommandSetBuilder.WrapParameterElement(new CommandParameterValue(5L, CommandParameterAttribute.CoordinateX)),
                    ["Y"] = PredefinedCommandSetBuilder.WrapParameterElement(new CommandParameterValue(6L)),
                } },
                new() { CommandName = "Send", ParameterValues = new Dictionary<string, JsonElement>
                {
                    ["Id"] = JsonSerializer.SerializeToElement(id.ToString()),
                    ["Data"] = JsonSerializer.SerializeToElement("AQI="),
                } },
            ],
        };

        CommandSetBuildResult built = await PredefinedCommandSetBuilder.BuildAsync(preset, installed);

        Assert.Equal(["MoveTo", "Send"], built.CommandSet.Invocations.Select(i => i.Command.Name));
        CommandParameterValue[] values = [.. built.CommandSet.Parameters.Select(p => built.ParameterValues[p])];
        // Values follow the set's parameter order, MoveTo's X and Y then Send's Id, Data and
        // Scale; the left-out Scale comes back null.
        Assert.Equal([5L, 6L, id, new byte[] { 1, 2 }, null], values.Select(v => v.Value));
        Assert.Equal(CommandParameterAttribute.CoordinateX, values[0].Attribute);
        Assert.Equal(CommandParameterAttribute.Default, values[1].Attribute);
        // A value without an attribute wraps to a bare JSON number.
        Assert.Equal(JsonValueKind.Number, PredefinedCommandSetBuilder.WrapParameterElement(new CommandParameterValue(6L)).ValueKind);

        // The preset passes the filter only while every command it uses is installed; without Net,
        // Send is missing and the preset is dropped.
        Assert.Equal(["p"], PredefinedCommandSetBuilder.FilterForTarget([preset], installed).Select(p => p.Name));
        Assert.Empty(PredefinedCommandSetBuilder.FilterForTarget([preset], [installed[0]]));
    }

    [Fact]
    public async Task PredefinedCommandSetBuilder_rejects_unknown_commands_and_mismatched_values()
    {
        ICapabilityDescription[] installed = [Capability("Mouse", Command("MoveTo", Parameter("X", 0, FundamentalValueType.Integer)))];
        // A nameless preset with one command that gives X the passed JSON value.
        PredefinedCommandSetDefinition Preset(string command, JsonElement x) => new()
        {
            Commands = [new() { CommandName = command, ParameterValues = new Dictionary<string, JsonElement> { ["X"] = x } }],
        };

        InvalidOperationException unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => PredefinedCommandSetBuilder.BuildAsync(Preset("Click", JsonSerializer.SerializeToElement(1)), installed));
        // A command that no installed capability offers is rejected by name.
        Assert.Contains("'Click' was not found", unknown.Message);
        InvalidOperationException kind = await Assert.ThrowsAsync<InvalidOperationException>(
            () => PredefinedCommandSetBuilder.BuildAsync(Preset("MoveTo", JsonSerializer.SerializeToElement("1")), installed));
        // A JSON string for an Integer parameter is rejected by its JSON kind.
        Assert.Contains("expected a JSON Number for type Integer", kind.Message);
        // 1.5 is a JSON number, so the kind check passes, but it is not an integer and conversion
        // throws FormatException.
        await Assert.ThrowsAsync<FormatException>(
            () => PredefinedCommandSetBuilder.BuildAsync(Preset("MoveTo", JsonSerializer.SerializeToElement(1.5)), installed));
    }

    [Fact]
    public async Task CommandSetDiagnostics_reports_unbound_and_unused_parameters_and_missing_commands()
    {
        CommandDescription move = Command("MoveTo", Parameter("X", 0, FundamentalValueType.Integer));
        CommandSet set = new("s");
        // The first AddCommand binds X to a new set parameter automatically.
        await set.AddCommand(move);
        // The second copy leaves X unbound, and spare is used by no invocation, so the set is not
        // invocable.
        IInvocationDescription unbound = await set.AddCommand(move, autoBindParameters: false);
        ICommandSetParameterDescription spare = await set.AddParameter("spare", new TypeDescription(FundamentalValueType.Integer));

        CommandSetReport report = set.GetReport();
        Assert.False(set.IsInvocable());
        Assert.False(report.IsInvocable);
        Assert.Same(unbound, Assert.Single(report.UnboundCommandParameters).Invocation);
        Assert.Same(spare, Assert.Single(report.UnusedSetParameters));
        // Missing commands are listed once each: Click is asked for twice but reported once, and
        // MoveTo is found in Mouse.
        Assert.Equal(["Click"], CommandSetDiagnostics.GetMissingCommands(["MoveTo", "Click", "Click"], [Capability("Mouse", move)]));
    }

    [Fact]
    public void NamedFileLibrary_accepts_plain_names_only()
    {
        // A name with a space is accepted and gets .json appended under the folder.
        Assert.Equal(Path.Combine("dir", "a b.json"), NamedFileLibrary.ResolvePath("dir", "a b", "CommandSet"));
        // Empty, blank, parent-folder and path-separated names are all refused, with the kind
        // label leading the message.
        foreach (string name in new[] { "", " ", "..", "a/b", "a\\b" })
        {
            ArgumentException error = Assert.Throws<ArgumentException>(() => NamedFileLibrary.ResolvePath("dir", name, "CommandSet"));
            Assert.StartsWith("CommandSet name", error.Message);
        }
    }

    [Fact]
    public async Task CommandSetLibrary_saves_loads_and_deletes_named_sets()
    {
        string directory = TemporaryDirectory();
        // Loading a folder that holds no sets yet gives an empty library.
        Assert.Empty((await CommandSetLibrary.LoadAsync(directory)).CommandSets);
        CommandSetLibrary library = await CommandSetLibrary.LoadAsync(directory);
        PredefinedCommandSetDefinition definition = new()
        {
            Name = "ignored",
            Commands = [new() { CommandName = "MoveTo", ParameterValues = new Dictionary<string, JsonElement> { ["X"] = JsonSerializer.SerializeToElement(3) } }],
        };
        // The set is listed under the name it is saved with, not under the definition's own Name.
        await library.SaveAsync("b", definition);
        await library.SaveAsync("A", definition);

        CommandSetLibrary loaded = await CommandSetLibrary.LoadAsync(directory);
        // The sets load back as A then b, each named after its file.
        Assert.Equal(["A", "b"], loaded.CommandSets.Select(s => s.Name));
        Assert.Equal(3, loaded.CommandSets[0].Commands[0].ParameterValues["X"].GetInt32());
        // No .tmp file is left in the folder after the saves.
        Assert.Empty(Directory.GetFiles(directory, "*.tmp"));

        await loaded.DeleteAsync("A");
        Assert.Equal(["b"], (await CommandSetLibrary.LoadAsync(directory)).CommandSets.Select(s => s.Name));
        // A blank name is refused here just as ResolvePath refuses it.
        await Assert.ThrowsAsync<ArgumentException>(() => loaded.SaveAsync("", definition));
        // The Empty library refuses to save at all.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CommandSetLibrary.Empty.SaveAsync("x", definition));
    }

    [Fact]
    public async Task TargetSetupLibrary_saves_and_loads_entries_by_name()
    {
        string directory = TemporaryDirectory();
        TargetSetupFile file = new(1, new TargetSetupEntry("host", "host", Guid.NewGuid().ToString(), TargetClass.Desktop,
            TargetOperatingSystem.Windows, [new CapabilitySetupEntry("{1}", "Screen", new Dictionary<string, string> { ["Width"] = "9" })]));
        // One entry is saved under host, then read back through a library loaded again.
        await (await TargetSetupLibrary.LoadAsync(directory)).SaveAsync("host", file);

        TargetSetupLibrary library = await TargetSetupLibrary.LoadAsync(directory);
        Assert.Equal(["host"], library.Names);
        TargetSetupFile loaded = await library.LoadEntryAsync("host");
        Assert.Equal(file.Target.Guid, loaded.Target.Guid);
        Assert.Equal(TargetOperatingSystem.Windows, loaded.Target.OperatingSystem);
        // The Guid, the operating system and the configure values survive the round trip.
        Assert.Equal("9", loaded.Target.Capabilities[0].ConfigureValues!["Width"]);
    }
}
