/*
 * Keeps named command-set definitions as one JSON file per set in a directory. LoadAsync reads
 * every *.json file in a fixed order and takes each set's name from its file name, since the name
 * is not stored in the JSON. SaveAsync writes an indented file holding only the commands array,
 * and it writes atomically through NamedFileLibrary. DeleteAsync removes the named file. The list
 * an instance holds is fixed when it is built, because saving and deleting act only on files.
 * Empty has no directory, so saving or deleting through it throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Named <see cref="PredefinedCommandSetDefinition"/>s loaded from (and
/// persisted to) a directory of <c>&lt;name&gt;.json</c> files.
/// <see cref="Empty"/> is a singleton without a backing directory, for
/// callers that keep command-sets purely in memory.
/// </summary>
public sealed class CommandSetLibrary
{
    public static readonly CommandSetLibrary Empty = new(null, System.Array.Empty<PredefinedCommandSetDefinition>());

    /// <summary>
    /// With case-insensitive names, a file that spells the key "Commands" or "COMMANDS" still fills
    /// the entry's commands property.
    /// </summary>
    private static readonly JsonSerializerOptions s_readJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Written files use the lowercase "commands" key from the JsonPropertyName attribute on the
    /// entry type.
    /// </summary>
    private static readonly JsonSerializerOptions s_writeJsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// This is null only for Empty. ResolvePath checks it before any file operation.
    /// </summary>
    private readonly string m_directory;
    private readonly IReadOnlyList<PredefinedCommandSetDefinition> m_commandSets;

    private CommandSetLibrary(string directory, IReadOnlyList<PredefinedCommandSetDefinition> commandSets)
    {
        m_directory = directory;
        m_commandSets = commandSets;
    }

    public IReadOnlyList<PredefinedCommandSetDefinition> CommandSets => m_commandSets;

    public static async Task<CommandSetLibrary> LoadAsync(string commandSetsDirectory, CancellationToken ct = default)
    {
        // Missing directory is fine (first launch, or no command-sets
        // saved yet) - just starts empty.
        if (!Directory.Exists(commandSetsDirectory))
        {
            return new CommandSetLibrary(commandSetsDirectory, System.Array.Empty<PredefinedCommandSetDefinition>());
        }

        var definitions = new List<PredefinedCommandSetDefinition>();
        // Sorting paths with an ordinal, case-insensitive comparer gives a load order that does
        // not depend on how the file system enumerates. For example, "a.json" comes before
        // "B.json".
        foreach (var filePath in Directory.EnumerateFiles(commandSetsDirectory, "*.json").OrderBy(path => path, System.StringComparer.OrdinalIgnoreCase))
        {
            // The await using closes each file before the next one is opened. A file that holds
            // invalid JSON makes DeserializeAsync throw, which ends the whole load.
            await using var stream = File.OpenRead(filePath);
            var entry = await JsonSerializer.DeserializeAsync<CommandSetEntry>(stream, s_readJsonOptions, ct);
            // A file whose whole content is the JSON literal null deserializes to null and is
            // skipped.
            if (entry == null)
            {
                continue;
            }

            // The name comes from the file name, so renaming a file renames the set.
            definitions.Add(new PredefinedCommandSetDefinition
            {
                Name = Path.GetFileNameWithoutExtension(filePath),
                Commands = entry.Commands,
            });
        }

        return new CommandSetLibrary(commandSetsDirectory, definitions.AsReadOnly());
    }

    public async Task SaveAsync(string name, PredefinedCommandSetDefinition definition, CancellationToken ct = default)
    {
        var filePath = ResolvePath(name);
        // This creates the directory on the first save. It does nothing if the directory already
        // exists.
        Directory.CreateDirectory(m_directory);

        // Only the commands are written. The definition's own Name is not saved, because the name
        // parameter picks the file and so supplies the name.
        var json = JsonSerializer.Serialize(new CommandSetEntry { Commands = definition.Commands }, s_writeJsonOptions);
        await NamedFileLibrary.SaveAtomicAsync(filePath, json, ct).ConfigureAwait(false);
    }

    public Task DeleteAsync(string name, CancellationToken ct = default)
    {
        return NamedFileLibrary.DeleteAsync(ResolvePath(name));
    }

    private string ResolvePath(string name)
    {
        if (m_directory == null)
        {
            throw new System.InvalidOperationException("This CommandSetLibrary instance has no backing directory (it is CommandSetLibrary.Empty).");
        }

        return NamedFileLibrary.ResolvePath(m_directory, name, "CommandSet");
    }

    private sealed class CommandSetEntry
    {
        /// <summary>
        /// The empty-array default means a file with no "commands" key loads as a set with no
        /// commands.
        /// </summary>
        [JsonPropertyName("commands")]
        public IReadOnlyList<PredefinedCommandDefinition> Commands { get; init; } = System.Array.Empty<PredefinedCommandDefinition>();
    }
}
