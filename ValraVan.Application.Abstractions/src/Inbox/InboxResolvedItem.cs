namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// A resolved inbox payload. <see cref="ContentType"/> is the aggregate model's
/// type name; <see cref="ResolvedAt"/> is the outcome timestamp, if any.
/// </summary>
public sealed record InboxResolvedItem(
    Guid Id,
    string Title,
    string ContentType,
    string Resolution,
    DateTime? ResolvedAt);
