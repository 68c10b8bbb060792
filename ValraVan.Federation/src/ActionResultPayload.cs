namespace ValraVan.Federation;

/// <summary>
/// What it looked like from the recipient's end that became of a request:
/// whether it ran.
/// </summary>
/// <remarks>
/// Deliberately nothing of the action's own output; only whether the
/// requested action ran is reported.
/// </remarks>
public sealed record ActionResultPayload(string OriginId, bool Ran)
{
    private const string Discriminator = "action-result";

    /// <summary>
    /// The ran bit uses the same "1"/"0" spelling as an answer's Granted.
    /// </summary>
    public byte[] ToBytes() => new CanonicalBytes()
        .Add(Discriminator)
        .Add(OriginId)
        .Add(Ran ? "1" : "0")
        .ToArray();

    /// <summary>
    /// Returns null and sets the payload on success. Otherwise it returns the reason and leaves the
    /// payload null.
    /// </summary>
    public static string? TryParse(ReadOnlySpan<byte> body, out ActionResultPayload? payload)
    {
        payload = null;
        var reader = new CanonicalReader(body);
        if (!reader.TryReadString(out var discriminator)
            || discriminator != Discriminator
            || !reader.TryReadString(out var originId)
            || !reader.TryReadString(out var ran)
            || !reader.AtEnd)
        {
            return "The result is not well-formed.";
        }

        // A result must say which request it reports on, so an empty origin is refused.
        if (originId.Length is 0)
            return "A result names the request it is about.";
        if (originId.Length > ApprovalRequestPayload.MaximumOriginIdLength)
            return "The origin is longer than a request could have carried.";
        if (!ApprovalRequestPayload.IsRenderable(originId, out var offender))
            return $"The origin contains U+{offender:X4}, which is not renderable.";
        // The ran bit is written as its own field, so anything other than the
        // two spellings it can have means the message is not one of ours.
        if (ran is not ("1" or "0"))
            return "A result is ran or did not.";

        // Ran is true only for "1"; anything other than "1" or "0" was refused above.
        payload = new ActionResultPayload(originId, ran == "1");
        return null;
    }
}
