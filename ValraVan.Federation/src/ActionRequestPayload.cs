namespace ValraVan.Federation;

/// <summary>
/// One plugin action moved over the Grid: what it is for, and enough named
/// for the recipient's end to find the plugin and no more.
/// </summary>
/// <remarks>
/// <c>Plugin</c> and <c>Operation</c> are sent together rather than assumed,
/// so that an operation answering to more than one name still goes to the
/// plugin that was meant.
/// </remarks>
public sealed record ActionRequestPayload(
    string Plugin,
    string Operation,
    string Parameters,
    string ApprovalRequestId,
    string OriginId)
{
    public const int MaximumNameLength = 128;
    public const int MaximumParametersLength = 4000;
    public const int MaximumIdLength = 128;

    /// <summary>
    /// For example, plugin "mail" and operation "send" give "mail:send". A parsed payload has no
    /// colon in either name, so the id splits back at its only colon.
    /// </summary>
    public string ActionId => Plugin + ":" + Operation;

    /// <summary>
    /// Whether the message names an approval at all.
    /// </summary>
    public bool Presents => ApprovalRequestId.Length > 0;

    /// <summary>
    /// The field order here must match the order of the reads in TryParse.
    /// </summary>
    public byte[] ToBytes() => new CanonicalBytes()
        .Add("action-request")
        .Add(Plugin)
        .Add(Operation)
        .Add(Parameters)
        .Add(ApprovalRequestId)
        .Add(OriginId)
        .ToArray();

    /// <summary>
    /// Read a request, or say why not.  Everything in here comes from the
    /// network, and a name with a colon in it would make the action id name
    /// a different plugin or operation.
    /// </summary>
    public static string? TryParse(ReadOnlySpan<byte> body, out ActionRequestPayload? payload)
    {
        payload = null;
        var reader = new CanonicalReader(body);
        if (!reader.TryReadString(out var discriminator) ||
            discriminator != "action-request" ||
            !reader.TryReadString(out var plugin) ||
            !reader.TryReadString(out var operation) ||
            !reader.TryReadString(out var parameters) ||
            !reader.TryReadString(out var approvalRequestId) ||
            !reader.TryReadString(out var originId) ||
            !reader.AtEnd)
        {
            return "The request could not be read.";
        }

        // Each name needs at least one character; an empty plugin would give an id such as
        // ":send".
        if (plugin.Length is > MaximumNameLength or 0 ||
            operation.Length is > MaximumNameLength or 0)
        {
            return $"A plugin and an operation must each be between 1 and {MaximumNameLength} " +
                   $"characters.";
        }

        // This uses an ordinal comparison, so only the ASCII colon U+003A is refused.
        if (plugin.Contains(':', StringComparison.Ordinal) ||
            operation.Contains(':', StringComparison.Ordinal))
        {
            return "A plugin or operation may not contain ':'.";
        }

        // Parameters may be empty, and are bounded at 4000 characters.
        if (parameters.Length > MaximumParametersLength)
            return $"Parameters must be no more than {MaximumParametersLength} characters.";

        // Either id may be empty, and an empty approval id leaves Presents false.
        if (approvalRequestId.Length > MaximumIdLength || originId.Length > MaximumIdLength)
            return $"An id must be no more than {MaximumIdLength} characters.";

        payload = new ActionRequestPayload(plugin, operation, parameters,
            approvalRequestId, originId);
        return null;
    }
}
