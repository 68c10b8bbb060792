namespace ValraVan.Application.Inbox;

public sealed class InboxAggregateResolverOptions
{
    public const string SectionName = "Inbox:AggregateResolver";

    /// <summary>How old a cached remote snapshot may be before the resolver re-fetches.</summary>
    public int DefaultStalenessSeconds { get; set; } = 900;
}
