/*
 * Checks and translates user-supplied names and filters for Qdrant requests. Collection names and
 * filter keys are matched against anchored regular expressions. ValidateFilter also screens a
 * filter dictionary for dot-nesting depth and overlong string values. BuildFilter turns each entry
 * into an exact-match condition, and all conditions go under Must, so a point matches only when
 * every entry matches. BuildFilter runs none of these checks itself; callers that want them call
 * ValidateFilter first.
 */
using System.Text.RegularExpressions;
using Qdrant.Client.Grpc;
using Match = Qdrant.Client.Grpc.Match;

namespace ValraVan.Storage.Qdrant;

internal static class QdrantFilterBuilder
{
    // Collection name must start with letter and contain only alphanumeric, underscore, hyphen (max 128 chars total)
    private static readonly Regex ValidCollectionNameRegex = new Regex(
        @"^[a-zA-Z][a-zA-Z0-9_-]{0,127}$",
        RegexOptions.Compiled);

    // Field/filter key must start with letter or underscore, contain only alphanumeric, underscore, dot (max 256 chars)
    private static readonly Regex ValidFieldNameRegex = new Regex(
        @"^[a-zA-Z_][a-zA-Z0-9_\.]{0,255}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Counts dots in a key. 'a.b.c' has depth 2, and a key with 11 dots is rejected even though
    /// the regex allows it.
    /// </summary>
    private const int MaxFilterDepth = 10;

    public static void ValidateCollectionName(string collectionName)
    {
        // Null, empty and whitespace-only names get their own message, although the regex would
        // reject them as well.
        if (string.IsNullOrWhiteSpace(collectionName))
        {
            throw new ArgumentException("Collection name cannot be null or empty", nameof(collectionName));
        }

        // 'docs_v2' and 'A-1' pass. '2docs', 'my docs' and any name longer than 128 characters
        // fail.
        if (!ValidCollectionNameRegex.IsMatch(collectionName))
        {
            throw new ArgumentException(
                "Invalid collection name. Must start with a letter and contain only letters, numbers, underscores, and hyphens",
                nameof(collectionName));
        }
    }

    public static void ValidateFilterKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Filter key cannot be null or empty");
        }

        if (!ValidFieldNameRegex.IsMatch(key))
        {
            throw new ArgumentException(
                $"Invalid filter key '{key}'. Must start with a letter or underscore and contain only letters, numbers, underscores, and dots");
        }

        // Check for excessive nesting depth
        var depth = key.Count(c => c == '.');
        // The regex already caps keys at 256 characters. This check adds a nesting limit, so
        // 'a.b.c.d.e.f.g.h.i.j.k.l' (11 dots) fails while 10 dots pass.
        if (depth > MaxFilterDepth)
        {
            throw new ArgumentException($"Filter key '{key}' has too many nested levels. Maximum depth is {MaxFilterDepth}");
        }
    }

    /// <summary>
    /// A null filter counts as no filter. Entries are checked in order and the first bad one
    /// throws. Only string values are length-checked; values of other types are not inspected.
    /// </summary>
    public static void ValidateFilter(IDictionary<string, object>? filter)
    {
        if (filter == null)
        {
            return;
        }

        foreach (var (key, value) in filter)
        {
            ValidateFilterKey(key);

            if (value is string strValue)
            {
                // Limit filter value length to prevent DoS
                if (strValue.Length > 10000)
                {
                    throw new ArgumentException($"Filter value for key '{key}' is too long. Maximum length is 10000 characters");
                }
            }
        }
    }

    /// <summary>
    /// The null-forgiving operator suppresses only the compiler warning. A null filter throws
    /// NullReferenceException here instead of producing an empty filter. An empty dictionary
    /// produces a Filter with no conditions.
    /// </summary>
    public static Filter BuildFilter(IDictionary<string, object>? filter)
    {
        var conditions = new List<Condition>();

        foreach (var (key, value) in filter!)
        {
            // Dispatch uses the runtime type. int and long both become integer matches, with int
            // widened to long. bool becomes a boolean match. Any other value, such as the double
            // 1.5, becomes a keyword match on its ToString text, and that text depends on the
            // current culture.
            switch (value)
            {
                case string stringValue:
                    conditions.Add(new Condition
                    {
                        Field = new FieldCondition
                        {
                            Key = key,
                            Match = new Match { Keyword = stringValue }
                        }
                    });
                    break;
                case int intValue:
                    conditions.Add(new Condition
                    {
                        Field = new FieldCondition
                        {
                            Key = key,
                            Match = new Match { Integer = intValue }
                        }
                    });
                    break;
                case long longValue:
                    conditions.Add(new Condition
                    {
                        Field = new FieldCondition
                        {
                            Key = key,
                            Match = new Match { Integer = longValue }
                        }
                    });
                    break;
                case bool boolValue:
                    conditions.Add(new Condition
                    {
                        Field = new FieldCondition
                        {
                            Key = key,
                            Match = new Match { Boolean = boolValue }
                        }
                    });
                    break;
                default:
                    conditions.Add(new Condition
                    {
                        Field = new FieldCondition
                        {
                            Key = key,
                            Match = new Match { Keyword = value.ToString() ?? "" }
                        }
                    });
                    break;
            }
        }

        // Must is a protobuf repeated field with no setter, so the collection initializer adds the
        // whole list to it. Every condition must hold (logical AND).
        return new Filter
        {
            Must = { conditions }
        };
    }
}
