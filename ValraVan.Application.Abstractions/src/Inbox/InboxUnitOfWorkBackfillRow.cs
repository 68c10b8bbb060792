namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// A unit-of-work inbox row that can be folded by the one-time backfill.
/// <see cref="Source"/> is the raw source value; <see cref="Title"/> is the row title.
/// </summary>
public sealed record InboxUnitOfWorkBackfillRow(Guid Id, string Source, string AggregateKey, string Title);
