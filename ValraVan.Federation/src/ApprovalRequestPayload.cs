using System.Globalization;
using System.Text;

namespace ValraVan.Federation;

/// <summary>
/// A question put to a person over the Grid.
/// </summary>
public sealed record ApprovalRequestPayload(string Prompt, string Action, string OriginId)
{
    public const int MaximumPromptLength = 500;
    public const int MaximumActionLength = 128;
    public const int MaximumOriginIdLength = 128;

    /// <summary>
    /// The discriminator goes first so a body built for another message type fails TryParse at
    /// once. Fields must stay in the order TryParse reads them, or neither side can read the other.
    /// </summary>
    public byte[] ToBytes() => new CanonicalBytes()
        .Add("approval-request")
        .Add(Prompt)
        .Add(Action)
        .Add(OriginId)
        .ToArray();

    /// <summary>
    /// Read a request, or say why not.
    /// </summary>
    /// <remarks>
    /// Everything in here comes from the network.  A prompt carrying control
    /// characters or a right-to-left override could be displayed as something
    /// it is not, so those are refused rather than cleaned up.  An action is
    /// bounded and checked the same way as a prompt.
    /// </remarks>
    public static string? TryParse(ReadOnlySpan<byte> body, out ApprovalRequestPayload? payload)
    {
        payload = null;
        var reader = new CanonicalReader(body);
        if (!reader.TryReadString(out var discriminator)
            || discriminator != "approval-request"
            || !reader.TryReadString(out var prompt)
            || !reader.TryReadString(out var action)
            || !reader.TryReadString(out var originId)
            || !reader.AtEnd)
        {
            return "The request could not be read.";
        }

        // The pattern refuses both empty and over-long prompts: 500 characters passes and 501 does
        // not. Length counts UTF-16 code units, so a surrogate pair counts as two.
        if (prompt.Length is > MaximumPromptLength or 0)
            return $"A prompt must be between 1 and {MaximumPromptLength} characters.";
        if (action.Length is > MaximumActionLength or 0)
            return $"An action must be between 1 and {MaximumActionLength} characters.";
        // Unlike an answer or a result, a request may carry an empty origin id.
        if (originId.Length > MaximumOriginIdLength)
            return $"An origin id must be no more than {MaximumOriginIdLength} characters.";

        foreach (var (field, value) in new[] { ("prompt", prompt), ("action", action) })
        {
            if (!IsRenderable(value, out var offender))
                return $"A {field} may not contain control or invisible formatting characters; found " +
                       $"U+{offender:X4}.";
        }

        payload = new ApprovalRequestPayload(prompt, action, originId);
        return null;
    }

    /// <summary>
    /// Whether the text presents itself as itself.
    /// </summary>
    internal static bool IsRenderable(string value, out int offender)
    {
        // Enumerating runes keeps a surrogate pair as one code point, so the offender is reported
        // whole, e.g. U+1F600 rather than one of its halves.
        foreach (var rune in value.EnumerateRunes())
        {
            // Control and Format characters are refused, and so are the line
            // and paragraph separators, which are neither.
            if (Rune.IsControl(rune) || Rune.GetUnicodeCategory(rune) == UnicodeCategory.Format ||
                rune.Value is 0x2028 or 0x2029)
            {
                offender = rune.Value;
                return false;
            }
        }

        // Callers read offender only when this returns false, so 0 here never names a character.
        offender = 0;
        return true;
    }
}
