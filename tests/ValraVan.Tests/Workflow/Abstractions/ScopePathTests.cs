/*
 * Tests that ScopePath acts as an immutable stack of string keys. Push and Pop return new paths,
 * and paths are equal and hash alike whenever their key sequences match, with keys compared
 * case-sensitively. StartsWith tests for a key prefix, and JSON holds the path as a plain array of
 * keys that rejects empty entries on the way back in.
 */
using System.Text.Json;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Tests.Workflow.Abstractions;

public class ScopePathTests
{
    [Fact]
    public void Push_and_pop_build_new_paths_compared_by_keys()
    {
        var a = ScopePath.Root.Push("a");
        var ab = a.Push("b");

        Assert.Equal(1, a.Depth);
        Assert.Equal("⟨a/b⟩", ab.ToString());
        // Pop gives a path equal to a even though it is a different instance, so equality follows
        // the keys.
        Assert.Equal(a, ab.Pop());
        Assert.Equal(ScopePath.Root.Push("a").Push("b").GetHashCode(), ab.GetHashCode());
        // The only difference is the letter case of the key, so keys compare case-sensitively.
        Assert.NotEqual(ScopePath.Root.Push("A"), a);
        Assert.Throws<InvalidOperationException>(() => ScopePath.Root.Pop());
        Assert.Throws<ArgumentException>(() => a.Push(""));
    }

    /// <summary>
    /// The root prefixes every path and a path prefixes itself. A prefix must match from the first
    /// key, so ["b"] does not prefix ["a","b"].
    /// </summary>
    [Theory]
    [InlineData(new string[0], new[] { "a" }, true)]
    [InlineData(new[] { "a" }, new[] { "a", "b" }, true)]
    [InlineData(new[] { "a", "b" }, new[] { "a", "b" }, true)]
    [InlineData(new[] { "a", "b" }, new[] { "a" }, false)]
    [InlineData(new[] { "b" }, new[] { "a", "b" }, false)]
    public void StartsWith_matches_key_prefixes(string[] prefix, string[] path, bool expected)
    {
        Assert.Equal(expected, Build(path).StartsWith(Build(prefix)));
    }

    [Fact]
    public void Json_round_trips_as_a_key_array_and_rejects_empty_keys()
    {
        var path = Build(["fork:1", "fork:4"]);

        var json = JsonSerializer.Serialize(path);

        Assert.Equal("[\"fork:1\",\"fork:4\"]", json);
        Assert.Equal(path, JsonSerializer.Deserialize<ScopePath>(json));
        Assert.ThrowsAny<ArgumentException>(() => JsonSerializer.Deserialize<ScopePath>("[\"a\",\"\"]"));
    }

    /// <summary>
    /// Folds the keys onto Root in order, so ["a","b"] becomes ⟨a/b⟩.
    /// </summary>
    private static ScopePath Build(string[] keys) => keys.Aggregate(ScopePath.Root, (p, k) => p.Push(k));
}
