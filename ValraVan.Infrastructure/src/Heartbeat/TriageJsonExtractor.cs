namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// Pulls the single JSON object out of a model’s free-text reply, so triage still works
/// when the model adds prose, numbering or a code fence around the object.
/// </summary>
public static class TriageJsonExtractor
{
    /// <summary>
    /// Returns the first balanced {...} object found in <paramref name="text"/>, or
    /// <c>null</c> when no object with balanced braces exists — which is what a
    /// truncated or non-JSON model reply looks like, and what the caller reports.
    /// Braces inside string literals are skipped.
    /// </summary>
    public static string? Extract(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Scanning starts at the first brace, so prose before the object is ignored; a stray brace
        // in that prose starts the count there instead.
        int start = text.IndexOf('{');
        if (start < 0)
        {
            return null;
        }

        int depth = 0;
        bool inString = false;
        bool escaped = false;

        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];

            if (escaped)
            {
                escaped = false;
                continue;
            }

            // A backslash is only an escape inside a string, so it also swallows an escaped quote
            // and keeps the string open.
            if (c == '\\' && inString)
            {
                escaped = true;
                continue;
            }

            if (c == '"')
            {
                inString = !inString;
                continue;
            }

            if (inString)
            {
                continue;
            }

            if (c == '{')
            {
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                {
                    // Example: for "Sure: {\"a\":{\"b\":1}} done" depth goes 1, 2, 1, 0 and the
                    // slice ends at that last brace, dropping the trailing prose.
                    return text[start..(i + 1)];
                }
            }
        }

        // Reached when the text ends with depth still above zero, as in a cut-off reply.
        return null;
    }
}
