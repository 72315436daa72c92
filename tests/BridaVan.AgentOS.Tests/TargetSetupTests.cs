using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Tests;

public class TargetSetupTests
{
    private static async Task<TargetSetupFile> ExportLocalhostAsync(Connected c, Dictionary<string, IReadOnlyDictionary<string, string>> configure)
    {
        ITargetDescription localhost = (await c.Session.GetAllTargetDescriptions()).Single();
        return await TargetSetupSerializer.ExportAsync(c.Session, localhost, configure);
    }

    /// <summary>
    /// Capability identifiers in the braced form that Guid.ToString("B") produces, used both as
    /// configure keys and in hand-built setup entries.
    /// </summary>
    private const string ScreenGuid = "{3C1F5E2A-8B47-4D09-9A61-2E5B7C4D8F10}";
    private const string KeyboardGuid = "{7D2A4C6E-1F3B-4A85-B9C7-5E8D0F2A4B61}";

    [Fact]
    public async Task Export_then_import_as_a_new_target_adds_and_configures_its_capabilities()
    {
        await using Connected c = await Connected.StartAsync();
        TargetSetupFile exported = await ExportLocalhostAsync(c, new()
        {
            [ScreenGuid] = new Dictionary<string, string> { ["Width"] = "200", ["Height"] = "100" },
        });
        // The with expressions give the exported target a new name and a new GUID, so the import
        // sees it as a new target rather than localhost. The count of 4 is the number of
        // capabilities exported from localhost.
        TargetSetupFile file = TargetSetupSerializer.FromJson(TargetSetupSerializer.ToJson(
            exported with { Target = exported.Target with { FullQualifiedDomainName = "copy", Guid = Guid.NewGuid().ToString() } }));
        Assert.Equal(4, file.Target.Capabilities.Count);
        Assert.Contains("\"class\": \"Desktop\"", TargetSetupSerializer.ToJson(file));

        TargetImportOutcome outcome = await TargetSetupSerializer.ImportAsync(c.Session, file);

        Assert.False(outcome.HasFailures());
        Assert.Equal(ImportOutcomeStatus.Added, outcome.Status);
        Assert.All(outcome.Capabilities, x => Assert.Equal(ImportOutcomeStatus.Added, x.Status));
        // Only Screen was given configuration values, so only Screen is configured. Mouse had
        // none, so configuring it is not attempted.
        Assert.Equal(ConfigureOutcome.Succeeded, outcome.Capabilities.Single(x => x.Label == "Screen").Configure);
        Assert.Equal(ConfigureOutcome.NotAttempted, outcome.Capabilities.Single(x => x.Label == "Mouse").Configure);
        ITargetDescription copy = (await c.Session.GetAllTargetDescriptions()).Single(t => t.FullQualifiedDomainName == "copy");
        ICommandDescription size = copy.Capabilities.Single(x => x.Label == "Screen").Commands["GetScreenSize"];
        // Reading back 200 and 100 as longs shows that the imported Width and Height took effect
        // on the copy.
        Assert.Equal(new object[] { 200L, 100L },
            (await c.Session.GetTarget(copy).InvokeCommandAsync(size, new Dictionary<ICommandParameterDescription, CommandParameterValue>())).Value);

        // The second import finds the target already present, so the target and every capability
        // are Skipped and nothing is configured.
        TargetImportOutcome again = await TargetSetupSerializer.ImportAsync(c.Session, TargetSetupSerializer.ToJson(file));
        Assert.Equal(ImportOutcomeStatus.Skipped, again.Status);
        Assert.All(again.Capabilities, x => Assert.Equal((ImportOutcomeStatus.Skipped, ConfigureOutcome.NotAttempted), (x.Status, x.Configure)));
    }

    [Fact]
    public async Task Import_records_each_failure_and_carries_on()
    {
        await using Connected c = await Connected.StartAsync();
        // Each capability fails a different way: a Screen width of 5000 is out of range, Keyboard
        // lacks Layout, and a random GUID is unknown. The outcomes keep the entry order, which the
        // indexed reads rely on.
        TargetSetupFile file = new(1, new TargetSetupEntry("partial", "partial", Guid.NewGuid().ToString(), TargetClass.Desktop,
            TargetOperatingSystem.Linux,
            [
                new CapabilitySetupEntry(ScreenGuid, "Screen", new Dictionary<string, string> { ["Width"] = "5000", ["Height"] = "10" }),
                new CapabilitySetupEntry(KeyboardGuid, "Keyboard", new Dictionary<string, string> { ["Language"] = "de" }),
                new CapabilitySetupEntry(Guid.NewGuid().ToString("B"), "Unknown", null),
            ]));

        TargetImportOutcome outcome = await TargetSetupSerializer.ImportAsync(c.Session, file);

        Assert.True(outcome.HasFailures());
        Assert.Equal(ImportOutcomeStatus.Added, outcome.Status);
        CapabilityImportOutcome screen = outcome.Capabilities[0], keyboard = outcome.Capabilities[1], unknown = outcome.Capabilities[2];
        Assert.Equal((ImportOutcomeStatus.Added, ConfigureOutcome.Failed), (screen.Status, screen.Configure));
        Assert.Contains("out of range", screen.Detail);
        Assert.Equal(ConfigureOutcome.Failed, keyboard.Configure);
        Assert.Contains("Missing configuration value for parameter 'Layout'", keyboard.Detail);
        Assert.Equal(ImportOutcomeStatus.Failed, unknown.Status);
        Assert.Contains("Unknown capability", unknown.Detail);
    }

    [Fact]
    public async Task Import_fails_a_target_that_is_not_desktop_or_that_the_application_refuses()
    {
        await using Connected c = await Connected.StartAsync();
        // The first import fails on the Remote class. Switching to Desktop passes the class check,
        // but the application refuses the empty name.
        TargetSetupEntry entry = new("", "", Guid.NewGuid().ToString(), TargetClass.Remote, TargetOperatingSystem.Linux, []);

        TargetImportOutcome remote = await TargetSetupSerializer.ImportAsync(c.Session, new TargetSetupFile(1, entry));
        Assert.Equal(ImportOutcomeStatus.Failed, remote.Status);
        Assert.Contains("Unsupported target class 'Remote'", remote.Detail);

        TargetImportOutcome refused = await TargetSetupSerializer.ImportAsync(c.Session, new TargetSetupFile(1, entry with { Class = TargetClass.Desktop }));
        Assert.Equal(ImportOutcomeStatus.Failed, refused.Status);
        Assert.Contains("needs a name", refused.Detail);
        // Neither failed import added a target, so only localhost remains.
        Assert.Single(await c.Session.GetAllTargetDescriptions());
    }

    /// <summary>
    /// The JSON literal null deserializes to no document, and FromJson rejects that by throwing.
    /// </summary>
    [Fact]
    public void FromJson_rejects_a_null_document() =>
        Assert.Throws<InvalidOperationException>(() => TargetSetupSerializer.FromJson("null"));
}
