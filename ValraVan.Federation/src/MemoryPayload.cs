namespace ValraVan.Federation;

/// <summary>
/// Something worth remembering, carried as the body of an ordinary record.
/// </summary>
/// <remarks>
/// A note is only text. What makes it a <i>memory</i> - that it is signed, replicated and kept
/// whole or not at all - is everything the framework already does for every other record.
/// </remarks>
/// <param name="Title">The heading. Required, and short - it is also what lists show.</param>
/// <param name="Text">The note's body.</param>
/// <param name="Tags">Words to group it under.</param>
/// <param name="OriginFingerprint">The fingerprint of the machine that wrote it.</param>
/// <param name="OriginId">An identifier of the machine that wrote it.</param>
public sealed record MemoryPayload(
    string Title,
    string Text,
    IReadOnlyList<string> Tags,
    string OriginFingerprint,
    string OriginId)
{
    /// <summary>Longest title, in characters.</summary>
    public const int MaximumTitleLength = 200;

    /// <summary>Longest text, in characters.</summary>
    public const int MaximumTextLength = 8000;

    /// <summary>Most tags.</summary>
    public const int MaximumTags = 16;

    /// <summary>Longest tag, in characters.</summary>
    public const int MaximumTagLength = 64;

    /// <summary>Longest origin words - a fingerprint and an identifier are well inside this.</summary>
    public const int MaximumOriginLength = 128;

    /// <summary>Assembles the memory's body.</summary>
    public byte[] ToBytes()
    {
        // Fields go in the order TryParse reads them, with the tag count placed before the tags so
        // the reader knows where the body ends. Limits are checked only when reading, so this
        // writes whatever the record holds.
        var bytes = new CanonicalBytes()
            .Add("memory")
            .Add(Title)
            .Add(Text)
            .Add(OriginFingerprint)
            .Add(OriginId)
            .Add((long)Tags.Count);

        // The tags are components, not a single joined string: joining with a separator someone
        // might type would let "a" and "b,c" hash as the same note.
        foreach (var tag in Tags)
            bytes.Add(tag);

        return bytes.ToArray();
    }

    /// <summary>Reads a body, or says why it could not.</summary>
    public static string? TryParse(ReadOnlySpan<byte> body, out MemoryPayload? payload)
    {
        payload = null;

        var reader = new CanonicalReader(body);

        string title, text, origin, originId, discriminator;
        long count;

        // The count is bounded to 0..16 before anything is allocated, so the cast to int below
        // cannot overflow. A hostile count also cannot size the list.
        if (!reader.TryReadString(out discriminator!) || discriminator != "memory" ||
            !reader.TryReadString(out title!) ||
            !reader.TryReadString(out text!) ||
            !reader.TryReadString(out origin!) ||
            !reader.TryReadString(out originId!) ||
            !reader.TryReadInt64(out count) || count is < 0 or > MaximumTags)
            return "The note could not be read.";

        var tags = new List<string>((int)count);

        for (var i = 0; i < count; i++)
        {
            // Each tag is length-checked as it is read. Tag content is not otherwise checked.
            if (!reader.TryReadString(out var tag) || tag.Length > MaximumTagLength)
                return "The note could not be read.";

            tags.Add(tag);
        }

        // Trailing bytes are refused, so a note has exactly one encoding.
        if (!reader.AtEnd)
            return "The note could not be read.";

        // A title is 1 to 200 characters. An empty title is refused.
        if (title.Length is > MaximumTitleLength || title.Length == 0)
            return $"A note's title must be between 1 and {MaximumTitleLength} characters.";

        if (text.Length is > MaximumTextLength || text.Length == 0)
            return $"A note must be between 1 and {MaximumTextLength} characters.";

        // The origin fingerprint is required, but the origin identifier may be empty.
        if (origin.Length == 0)
            return "A note must say where it originated.";

        if (origin.Length > MaximumOriginLength || originId.Length > MaximumOriginLength)
            return $"An origin must be no more than {MaximumOriginLength} characters.";

        // All checks have passed. The parsed tag list becomes the payload's Tags.
        payload = new MemoryPayload(title, text, tags, origin, originId);    return null;
    }
}
