using ValraVan.Entities.Abstractions;

namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// An entity offered for election into a collective operation: its reference, its current lifecycle
/// status and the named fields an election predicate may test.
/// </summary>
public sealed record ElectionCandidate(
    EntityRef Entity,
    string? Status,
    IReadOnlyDictionary<string, object>? Fields = null)
{
    /// <summary>
    /// The variables an election predicate sees: the candidate's fields plus <c>status</c>
    /// (e.g. <c>status == "draft" &amp;&amp; category == "shoes"</c>).
    /// </summary>
    public IReadOnlyDictionary<string, object> ToPredicateContext()
    {
        var ctx = Fields is null
            ? new Dictionary<string, object>(StringComparer.Ordinal)
            : new Dictionary<string, object>(Fields, StringComparer.Ordinal);
        if (Status is not null) ctx["status"] = Status;
        return ctx;
    }
}
