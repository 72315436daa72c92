namespace BridaVan.AgentOS.Automation;

/// <summary>
/// File handling shared by the libraries that keep one <c>&lt;name&gt;.json</c> file per entry.
/// </summary>
internal static class NamedFileLibrary
{
    /// <summary>
    /// Gives <c>&lt;directory&gt;/&lt;name&gt;.json</c>; an empty name, or one that is not a plain
    /// file name, is rejected with the kind in the message.
    /// </summary>
    public static string ResolvePath(string directory, string name, string kind)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException($"{kind} name must not be empty.");
        }

        if (name is "." or ".." || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains('\\'))
        {
            throw new ArgumentException($"{kind} name '{name}' is not a plain file name.");
        }

        return Path.Combine(directory, name + ".json");
    }

    /// <summary>Writes to a temporary file beside the target, then moves it into place.</summary>
    public static async Task SaveAtomicAsync(string filePath, string content, CancellationToken ct = default)
    {
        string temporaryPath = filePath + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, content, ct).ConfigureAwait(false);
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    public static Task DeleteAsync(string filePath)
    {
        File.Delete(filePath);
        return Task.CompletedTask;
    }
}
