/*
 * Record of an inbox lifecycle failure: identifiers, reason, UTC time and envelope JSON text.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public sealed record InboxLifecycleFailure(
    string Id,
    string TenantId,
    string AggregateKey,
    string Source,
    string Action,
    string Origin,
    string Reason,
    DateTime OccurredAtUtc,
    string EnvelopeJson
);
