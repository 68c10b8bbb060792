namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// FUNC-INBOX-11. One known subtype of a kind with its active item count.
/// </summary>
public sealed record InboxFilterSubtypeCount(string Subtype, int Count);
