namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// A content type placed on at least one inbox envelope, with whether the placement
/// is on the aggregate tier, the events tier, or both.
/// </summary>
public sealed record InboxContentTypeUsage(string Value, bool OnAggregates, bool OnEvents);
