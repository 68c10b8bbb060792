namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Mints the focus-context note on dispatch prompts: the marker line <see cref="Marker"/>
/// followed by the working-focus line and the usage line, joined by <c>\n</c>, separated by
/// a blank line from the prompt. Plain prose keeps it renderer-safe.
/// </summary>
public static class FocusPromptNote
{
    /// <summary>The first line of the minted note.</summary>
    public const string Marker = "[valravan context — not part of the user's message]";

    /// <summary>
    /// Prepend valravan-context to <paramref name="prompt"/>, or return
    /// <paramref name="prompt"/> unchanged when <paramref name="focusKey"/> is absent
    /// (blank ≡ NULL per the focus contract).
    /// </summary>
    public static string Prepend(string? focusKey, string? prompt)
    {
        // Whitespace-only keys count as absent, so no note is minted with a blank focus line.
        if (string.IsNullOrWhiteSpace(focusKey))
        {
            return prompt;
        }
        var preamble = Marker + "\n"
+ "Working focus: " + focusKey + "\n"
+ "Pass focusKey=\"" + focusKey + "\" when recording to or querying the focus. You do not need to review the focus unless the request below calls for it.\n";
        // The preamble already ends in \n, so this adds the separating blank line. A null prompt
        // concatenates as empty, leaving only the note.
        return preamble + "\n" + prompt;
    }
}
