/*
 * Record pairing an event content type with its integer count.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public sealed record EventContentTypeCount(string ContentType, int Count);
