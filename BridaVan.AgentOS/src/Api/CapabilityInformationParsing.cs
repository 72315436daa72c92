using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Api;

/// <summary>
/// Parses the raw GetCapabilityInformation response into typed entries.
/// </summary>
public static class CapabilityInformationParsing
{
    /// <summary>
    /// Parses a GetCapabilityInformation response into a list of typed entries.
    /// </summary>
    public static IReadOnlyList<Entry> Parse(object? raw)
    {
        var outer = UnwrapOuterArray(raw);
        if (outer == null)
            return Array.Empty<Entry>();

        var list = new List<Entry>();
        foreach (var item in outer)
        {
            // Malformed items are skipped silently, so the result can be shorter than the raw
            // list.
            if (TryParseEntry(item, out var entry))
                list.Add(entry);
        }
        return list;
    }

    /// <summary>
    /// The native response may be wrapped: [[entry1, entry2, ...]]. Unwraps single-element wrapper if present.
    /// </summary>
    static object?[]? UnwrapOuterArray(object? raw)
    {
        // Anything other than an object array, including null, yields an empty result from Parse.
        if (raw is not object?[] arr)
            return null;

        // Empty array or first element is an entry tuple -> treat as list of entries
        if (arr.Length == 0 || LooksLikeEntryList(arr))
            return arr;

        // Single element: might be the entry list wrapped: [[ [0,0,2,guid,"desktop"] ]]
        if (arr.Length == 1 && arr[0] is object?[] inner)
            return inner;

        // Arrays that are neither an entry list nor a single wrapper are rejected as a whole, not
        // partially parsed.
        return null;
    }

    /// <summary>
    /// Returns true if the array looks like a list of 5-element entry tuples (first element is an entry).
    /// </summary>
    static bool LooksLikeEntryList(object?[] candidate) =>
        candidate.Length > 0 && candidate[0] is object?[] first && first.Length == 5;

    static bool TryParseEntry(object? item, out Entry entry)
    {
        // Numeric fields must arrive boxed as long; an int or other width fails the match and
        // drops the entry.
        if (item is object?[] { Length: 5 } e &&
            e[0] is long id &&
            e[1] is long typeCode &&
            e[2] is long stateCode &&
            e[3] is Guid guid &&
            e[4] is string name)
        {
            // The casts do not validate, so unknown codes become enum values with no named member.
            entry = new Entry(id, (CapabilityClass)typeCode, (CapabilityState)stateCode, guid, name);
            return true;
        }
        // Callers must ignore this default entry, whose Name is null, when false is returned.
        entry = default;
        return false;
    }

    /// <summary>One capability information entry: id, type, state, guid, name.</summary>
    public readonly struct Entry
    {
        public long Id { get; }
        public CapabilityClass Type { get; }
        public CapabilityState State { get; }
        public Guid Guid { get; }
        public string Name { get; }

        public Entry(long id, CapabilityClass type, CapabilityState state, Guid guid, string name)
        {
            Id = id;
            Type = type;
            State = state;
            Guid = guid;
            Name = name;
        }
    }
}
