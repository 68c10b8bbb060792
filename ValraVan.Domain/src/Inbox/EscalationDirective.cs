namespace ValraVan.Domain.Inbox;

/// <summary>
/// Immutable value object carrying routing details for a local outbox message.
/// Channel = "gf" bypasses Prime API and writes directly to GF-Local inbox.
/// Any other channel value is forwarded to Prime API.
/// </summary>
public sealed record EscalationDirective(
    string  Channel,
    string  Target,
    string  Priority,
    string  Note,
    string? ThreadToken = null,
    string? Recipient   = null)
{
    public const string GfLocalChannel = "gf";
    /// <summary>
    /// Comparison ignores case, so "GF" also routes locally; a null Channel gives false.
    /// </summary>
    public bool IsGfLocal => string.Equals(Channel, GfLocalChannel, StringComparison.OrdinalIgnoreCase);
}
