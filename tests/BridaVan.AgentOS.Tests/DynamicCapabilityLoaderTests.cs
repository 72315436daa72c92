/*
 * Tests how Session turns the JSON target list into descriptions, using an executor that answers
 * each command set by its name and records the names sent. It checks how fields are mapped and how
 * parameters are ordered. It also checks that unknown type ids are resolved in one follow-up batch
 * and shared, and how a short batch answer or a blank list is handled.
 */
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Tests;

/// <summary>The loader's parsing, through Session over an in-test executor that answers by set name.</summary>
public class DynamicCapabilityLoaderTests
{
    /// <summary>
    /// Answers every command set through the given function and records the set names in order; it
    /// reports itself connected and never raises Disconnected.
    /// </summary>
    private sealed class Answering(Func<string, IReadOnlyList<CommandEntry>, object?> answer) : ICapabilityCommandExecutor
    {
        public List<string> Sent { get; } = [];
        public bool IsConnected => true;
        public event Action<ErrorRecord>? Disconnected { add { } remove { } }
        public Task<object> SendCommandSetAsync(string name, IEnumerable<CommandEntry> commands, CancellationToken ct = default)
        {
            Sent.Add(name);
            return Task.FromResult(answer(name, [.. commands])!);
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// host carries a note that is not an object and must not become a capability. In Pointer's
    /// Click, Point and Where share typeId 77, Button has another typeId, and Broken has no typeId
    /// or index and must be dropped. empty has only an id.
    /// </summary>
    private const string Json = """
        {
          "host": { "id": 4, "guid": "g", "classType": 1, "operatingSystem": 1, "note": "not a capability",
            "Pointer": { "id": 9, "guid": "{C}", "classType": 2, "helpText": "moves",
              "Click": { "guid": "k", "helpText": "clicks",
                "Button": { "type": 1, "typeId": 4163231157, "index": 1 },
                "Point": { "type": 1, "typeId": 77, "index": 0 },
                "Where": { "type": 2, "typeId": 77, "index": 0 },
                "Broken": { "type": 1 } } } },
          "empty": { "id": 5 }
        }
        """;

    [Fact]
    public async Task Targets_are_parsed_and_unknown_types_resolved_in_one_batch()
    {
        Answering executor = new((name, commands) => name switch
        {
            "AutomationTargetAllGetJson" => Json,
            "ResolveTypeDescriptions" => commands.Select(c => (object?)new object?[]
                { """{ "type": 6, "typeId": 77, "name": "Point", "X": { "type": 0, "typeId": 4163231157 } }""" }).ToArray(),
            _ => null,
        });

        IReadOnlyList<ITargetDescription> targets = await new Session(executor).GetAllTargetDescriptions();

        // Only two sets go out: the list, then one batch for all unresolved types.
        Assert.Equal(["AutomationTargetAllGetJson", "ResolveTypeDescriptions"], executor.Sent);
        Assert.Equal(["host", "empty"], targets.Select(t => t.FullQualifiedDomainName));
        ITargetDescription host = targets[0];
        // classType 1 and operatingSystem 1 come out as Desktop and Windows.
        Assert.Equal((4UL, TargetClass.Desktop, TargetOperatingSystem.Windows), (host.Id, host.Class, host.OperatingSystem));
        ICommandDescription click = Assert.Single(host.Capabilities).Commands["Click"];
        // Parameters are ordered by index, Point (0) before Button (1), not by their JSON order;
        // Broken is left out.
        Assert.Equal(["Point", "Button"], click.ParameterDescriptions.Keys);
        Assert.Equal(FundamentalValueType.Integer, click.ParameterDescriptions["Button"].TypeDescription.ValueType);
        ITypeDescription point = click.ParameterDescriptions["Point"].TypeDescription;
        // Point and Where share typeId 77 and get the very same type description.
        Assert.Same(point, click.ResultDescriptions["Where"].TypeDescription);
        Assert.Equal("X", Assert.Single(point.VariableDescriptions!).Name);
    }

    [Fact]
    public async Task A_batch_answer_of_the_wrong_length_is_rejected_and_a_blank_list_means_no_targets()
    {
        // The batch answer is an empty array though one type was requested, so the length check
        // throws.
        Session wrong = new(new Answering((name, _) => name == "AutomationTargetAllGetJson" ? Json : Array.Empty<object?>()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => wrong.GetAllTargetDescriptions());
        // A whitespace-only list yields no targets rather than a parse error.
        Assert.Empty(await new Session(new Answering((_, _) => "  ")).GetAllTargetDescriptions());
    }
}
