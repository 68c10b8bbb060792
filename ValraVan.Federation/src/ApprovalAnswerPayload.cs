namespace ValraVan.Federation;

/// <summary>
/// The recipient's answer to an <see cref="ApprovalRequestPayload"/>, naming
/// the request it answers and what it says about it.
/// </summary>
public sealed record ApprovalAnswerPayload(string OriginId, bool Granted, string Grant = "")
{
    private const string Discriminator = "approval-answer";

    /// <summary>
    /// Granted travels as the string "1" or "0". TryParse accepts only those two spellings, so both
    /// sides must change together.
    /// </summary>
    public byte[] ToBytes() => new CanonicalBytes()
        .Add(Discriminator)
        .Add(OriginId)
        .Add(Granted ? "1" : "0")
        .Add(Grant)
        .ToArray();

    /// <summary>
    /// Read an answer, or say why not.
    /// </summary>
    /// <remarks>
    /// Everything here comes from the network, so the origin and the grant are
    /// bounded and held to the characters
    /// <see cref="ApprovalRequestPayload.IsRenderable"/> allows.
    /// </remarks>
    public static string? TryParse(ReadOnlySpan<byte> body, out ApprovalAnswerPayload? payload)
    {
        payload = null;
        var reader = new CanonicalReader(body);
        if (!reader.TryReadString(out var discriminator)
            || discriminator != Discriminator
            || !reader.TryReadString(out var originId)
            || !reader.TryReadString(out var granted)
            || !reader.TryReadString(out var grant)
            || !reader.AtEnd)
        {
            return "The answer is not well-formed.";
        }

        // An answer must name what it answers, so an empty origin is refused here even though a
        // request may carry one.
        if (originId.Length is 0)
            return "An answer names the request it answers.";
        if (originId.Length > ApprovalRequestPayload.MaximumOriginIdLength)
            return "The origin is longer than a request could have carried.";
        if (!ApprovalRequestPayload.IsRenderable(originId, out var offender))
            return $"The origin contains U+{offender:X4}, which is not renderable.";
        // The answer is one character, so anything else is the sender telling
        // a different story about the same message.
        if (granted != "1" && granted != "0")
            return "An answer is yes or no.";
        // The grant shares the 128-character origin id limit.
        if (grant.Length > ApprovalRequestPayload.MaximumOriginIdLength)
            return "The grant is longer than an approval id could be.";
        if (grant.Length > 0 &&
            !ApprovalRequestPayload.IsRenderable(grant, out offender))
            return $"The grant contains U+{offender:X4}, which is not renderable.";
        // "No" is the absence of a grant rather than its opposite.
        if (granted == "0" && grant.Length > 0)
            return "A refusal carries nothing to present.";

        // Only "1" means granted; the check above has already narrowed granted to "1" or "0".
        payload = new ApprovalAnswerPayload(originId, granted == "1", grant);
        return null;
    }
}
