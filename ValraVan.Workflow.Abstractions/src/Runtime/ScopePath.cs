/*
 * ScopePath is an immutable ordered list of non-empty string keys that Push grows and Pop shrinks,
 * and it is compared and hashed key by key with ordinal rules. The converter stores a path as a
 * JSON string array and rebuilds it through Push, so reading checks each key again.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// The cell of path history. Each element identifies a cell on the fractal trajectory,
/// anchoring the token and all its siblings on that shared trajectory.
/// Immutable; equality is by sequence of keys.
/// </summary>
[JsonConverter(typeof(ScopePathJsonConverter))]
public sealed record ScopePath
{
    /// <summary>
    /// Shared empty path with Depth 0, printed as ⟨⟩.
    /// </summary>
    public static ScopePath Root { get; } = new([]);

    private readonly IReadOnlyList<string> _keys;
    private ScopePath(IReadOnlyList<string> keys) => _keys = keys;

    public IReadOnlyList<string> Keys => _keys;
    public int                   Depth => _keys.Count;

    public ScopePath Push(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Builds a new list and leaves this path unchanged, so ⟨a⟩.Push("b") returns ⟨a/b⟩ while
        // ⟨a⟩ stays as it was.
        return new([.._keys, key]);
    }

    public ScopePath Pop()
    {
        if (_keys.Count == 0) throw new InvalidOperationException("Cannot Pop the root scope ⟨⟩.");
        // Copies every key except the last, so ⟨a/b⟩ gives ⟨a⟩.
        return new([.._keys.Take(_keys.Count - 1)]);
    }

    public bool StartsWith(ScopePath prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        // A longer prefix cannot match, and Root matches every path because the loop runs zero
        // times.
        if (prefix._keys.Count > _keys.Count) return false;
        for (int i = 0; i < prefix._keys.Count; i++)
            if (!string.Equals(_keys[i], prefix._keys[i], StringComparison.Ordinal))
                return false;
        return true;
    }

    public override string ToString() => _keys.Count == 0 ? "⟨⟩" : "⟨" + string.Join('/', _keys) + "⟩";

    /// <summary>
    /// Two paths built separately with the same keys in the same order are equal under ordinal
    /// comparison.
    /// </summary>
    public bool Equals(ScopePath? other)
        => other is not null
           && _keys.SequenceEqual(other._keys, StringComparer.Ordinal);

    /// <summary>
    /// Adds the keys in order, in line with Equals, so ⟨a/b⟩ and ⟨b/a⟩ are hashed from different
    /// sequences.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var key in _keys)
            hash.Add(key, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}

public sealed class ScopePathJsonConverter : JsonConverter<ScopePath>
{
    public override ScopePath Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives an empty list and so returns Root.
        var keys = JsonSerializer.Deserialize<List<string>>(ref reader, options) ?? [];
        var path = ScopePath.Root;
        // Push throws on any null or empty key.
        foreach (var key in keys) path = path.Push(key);
        return path;
    }

    public override void Write(Utf8JsonWriter writer, ScopePath value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The cast writes a plain JSON array such as ["a","b"].
        JsonSerializer.Serialize(writer, (IReadOnlyList<string>)value.Keys, options);
    }
}
