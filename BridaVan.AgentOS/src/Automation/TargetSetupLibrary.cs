/*
 * Keeps target setups as one JSON file per name in a directory. LoadAsync takes a one-time
 * snapshot of the names, and SaveAsync does not add to Names, so a new load is needed to see a
 * saved entry. Every name goes through NamedFileLibrary.ResolvePath, which rejects empty names and
 * names that are not plain file names.
 */
namespace BridaVan.AgentOS.Automation;

/// <summary>
/// Target setup files kept in a directory of <c>&lt;name&gt;.json</c> files, written and read with
/// <see cref="TargetSetupSerializer"/>.
/// </summary>
public sealed class TargetSetupLibrary
{
    private readonly string m_directory;

    private TargetSetupLibrary(string directory, IReadOnlyList<string> names)
    {
        m_directory = directory;
        Names = names;
    }

    /// <summary>The entry names, sorted ordinally ignoring case.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>A missing directory gives an empty library.</summary>
    public static Task<TargetSetupLibrary> LoadAsync(string directory, CancellationToken ct = default)
    {
        // Names are the file names without ".json". All of the work is synchronous, and the
        // returned task is already complete.
        IReadOnlyList<string> names = Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.json")
                .Select(path => Path.GetFileNameWithoutExtension(path))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
        return Task.FromResult(new TargetSetupLibrary(directory, names));
    }

    public async Task SaveAsync(string name, TargetSetupFile file, CancellationToken ct = default)
    {
        string filePath = NamedFileLibrary.ResolvePath(m_directory, name, "TargetSetup");
        // Creating the directory here lets the first save work even when the directory does not
        // exist yet.
        Directory.CreateDirectory(m_directory);
        await NamedFileLibrary.SaveAtomicAsync(filePath, TargetSetupSerializer.ToJson(file), ct).ConfigureAwait(false);
    }

    public async Task<TargetSetupFile> LoadEntryAsync(string name, CancellationToken ct = default)
    {
        string filePath = NamedFileLibrary.ResolvePath(m_directory, name, "TargetSetup");
        // A name with no file here makes File.ReadAllTextAsync throw instead of returning an empty
        // setup.
        return TargetSetupSerializer.FromJson(await File.ReadAllTextAsync(filePath, ct).ConfigureAwait(false));
    }
}
