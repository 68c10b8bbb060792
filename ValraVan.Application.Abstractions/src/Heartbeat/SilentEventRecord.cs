namespace ValraVan.Application.Abstractions.Heartbeat;

/// <summary>
/// One classified outside signal recorded by the ambient loop's pre-classifier.
/// <c>Urgency</c> is a routing tier, not a severity claim. <c>Category</c> is a free-form label
/// (GitHub issue / PR / release / …), distinct from <c>Urgency</c>.
/// </summary>
public sealed record SilentEventRecord
{
    /// <summary>
    /// TenantId, Source and EventType are required members, so an object initializer that leaves
    /// any of them out does not compile.
    /// </summary>
    public required string TenantId { get; init; }

    /// <summary>Provider key (e.g. <c>github</c>, <c>gitea</c>).</summary>
    public required string Source { get; init; }

    /// <summary>Raw upstream event type (e.g. <c>github.push</c>), kept for the blackboard row.</summary>
    public required string EventType { get; init; }

    /// <summary>Already-sanitized one-line summary (prompt- and secret-safe).</summary>
    public string? Summary { get; init; }

    /// <summary>Routing tier.</summary>
    public string? Urgency { get; init; }

    /// <summary>Free-form grouping label applied by the pre-classifier; distinct from <see cref="Urgency"/>.</summary>
    public string? Category { get; init; }

    /// <summary>Human-readable classification reason (why this tier/category).</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Set at construction, not when the classification happened. Rebuild a record from a stored
    /// row with this set explicitly, or it takes the rebuild time.
    /// </summary>
    public DateTime ClassifiedAt { get; init; } = DateTime.UtcNow;
}
