/*
 * Validates names used by the pgvector storage layer, throwing ArgumentException on null, blank or
 * nonconforming input. Collection names and filter keys are each checked against an anchored
 * pattern, and filter keys are also capped in nesting depth before being split on dots into path
 * segments.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValraVan.Storage.Pgvector;

internal static partial class PgVectorNaming
{
    /// <summary>
    /// \z anchors at the absolute end, so a trailing newline cannot pass as $ would allow; the
    /// quantifier permits 128 characters in total, including the leading letter.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z][a-zA-Z0-9_-]{0,127}\\z")]
    private static partial Regex CollectionNameRegex();

    [GeneratedRegex("^[a-zA-Z_][a-zA-Z0-9_\\.]{0,255}\\z")]
    private static partial Regex FieldNameRegex();

    /// <summary>
    /// Counts dots rather than segments, so a key with 10 dots (11 segments) still passes.
    /// </summary>
    private const int MaxFilterDepth = 10;

    public static string ValidateCollectionName(string collectionName)
    {
        if (string.IsNullOrWhiteSpace(collectionName))
            throw new ArgumentException("Collection name cannot be null or empty", nameof(collectionName));
        if (!CollectionNameRegex().IsMatch(collectionName))
            throw new ArgumentException("Invalid collection name. Must start with a letter and contain only letters, numbers, underscores, and hyphens", nameof(collectionName));
        
        // Returns the input unchanged so a caller can validate and use the name in one expression.
        return collectionName;
    }


    /// <summary>
    /// Validates and splits a filter key into path segments.
    /// Example: "author.name.first" → ["author", "name", "first"]
    /// </summary>
    public static string[] ValidateFilterKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Filter key cannot be null or empty");
        
        if (!FieldNameRegex().IsMatch(key))
            throw new ArgumentException($"Invalid filter key '{key}'. Must start with a letter or underscore and contain only letters, numbers, underscores, and dots");
        
        // Prevent extremely deep nesting
        if (key.Count(c => c == '.') > MaxFilterDepth)
            throw new ArgumentException($"Filter key '{key}' has too many nested levels. Maximum depth is {MaxFilterDepth}");
        
        return key.Split('.');
    }

}
