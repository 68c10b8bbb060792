namespace ValraVan.Domain.Entities
{
    /// <summary>An inbox whose event stream the POV validation and AI formatting steps read.</summary>
    public sealed class Inbox
    {
        public string Id { get; init; } = "";
        public string TenantId { get; init; } = "";
    }

    /// <summary>A subscriber of an inbox, from whose point of view events are assessed.</summary>
    public sealed class Subscriber
    {
        public string Id { get; init; } = "";
    }
}

namespace ValraVan.Domain.Aggregates
{
    /// <summary>One event in an aggregate's stream.</summary>
    public sealed record AggregateEvent(
        string AggregateKey,
        string EventType,
        string PayloadJson,
        DateTime OccurredAtUtc);
}
