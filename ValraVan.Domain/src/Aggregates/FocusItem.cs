namespace ValraVan.Domain.Aggregates;

using ValraVan.Domain.Events;

/// <summary>
/// Immutable domain model representing an item in the focus.
/// </summary>
public record FocusItem
{
    /// <summary>
    /// Gets the unique key identifying this focus item.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    /// <summary>
    /// Gets the type of focus item.
    /// </summary>
    public FocusItemType Type { get; init; } = FocusItemType.Memory;

    /// <summary>
    /// Gets the content of the focus item.
    /// </summary>
    public string? Content { get; init; } = string.Empty;

    /// <summary>
    /// Gets the comma-separated tags for this item.
    /// </summary>
    public string? Tags { get; init; }

    /// <summary>
    /// Gets the category for this item.
    /// </summary>
    public string? Category { get; init; }

    /// <summary>
    /// Gets the time-to-live in seconds (null means no expiration).
    /// </summary>
    public int? TtlSeconds { get; init; }

    /// <summary>
    /// Gets the distance/relevance score from last refresh.
    /// </summary>
    public double Distance { get; init; }

    /// <summary>
    /// Gets the list of parent item IDs.
    /// </summary>
    public List<string> ParentIds { get; init; } = [];

    /// <summary>
    /// Gets the list of child item IDs.
    /// </summary>
    public List<string> ChildIds { get; init; } = [];

    /// <summary>
    /// Gets the type of experience (if Type == Experience).
    /// </summary>
    public FocusExperienceType? ExpType { get; init; }

    /// <summary>
    /// Gets a value indicating whether this item's content has been dismissed.
    /// </summary>
    public bool Dismissed { get; init; }

    /// <summary>
    /// Gets the database ID for this item.
    /// </summary>
    public string? DatabaseId { get; init; }

    /// <summary>
    /// Gets the list of attached struct IDs.
    /// </summary>
    public List<string> AttachedFocuses { get; init; } = [];

    /// <summary>
    /// Gets the timestamp when this item was created.
    /// </summary>
    public DateTime CreatedAt { get; init; }

    /// <summary>
    /// Gets the timestamp when this item was last updated.
    /// </summary>
    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// Gets the timestamp when this item was evicted from focus (null means active).
    /// </summary>
    public DateTime? EvictedAt { get; init; }

    /// <summary>
    /// Gets the timestamp when this item expires (calculated from CreatedAt + TtlSeconds).
    /// </summary>
    public DateTime? ExpiresAt => this.TtlSeconds.HasValue
        ? this.CreatedAt.AddSeconds(this.TtlSeconds.Value)
        : null;

    /// <summary>
    /// Checks if this item has expired based on current time.
    /// Experience items never expire based on TTL.
    /// </summary>
    /// <param name="now">Current timestamp to check against</param>
    /// <returns>True if the item has expired</returns>
    public bool IsExpired(DateTime now)
    {
        // Experiences and Vectors never expire via TTL
        if (this.Type == FocusItemType.Experience || this.Type == FocusItemType.Vector)
        {
            // This exemption holds even when TtlSeconds is set.
            return false;
        }

        // Expiry is strict: with CreatedAt 10:00:00 and TtlSeconds 90, ExpiresAt is 10:01:30, so
        // now at 10:01:30 is not expired and 10:01:31 is. A null TTL never expires, a zero TTL
        // expires just after creation, and eviction has no effect here. DateTime comparison
        // ignores Kind, so now must come from the same clock as CreatedAt.
        return this.ExpiresAt.HasValue && now > this.ExpiresAt.Value;
    }

    /// <summary>
    /// Updates the content and distance of this item (used during refresh).
    /// </summary>
    public FocusItem WithContentUpdate(string? content, string? tags, double distance, DateTime updatedAt)
    {
        // CreatedAt is kept, so a refresh never extends the TTL. Null content or tags replace the
        // old values rather than keeping them.
        return new FocusItem
        {
            Key = this.Key,
            Type = this.Type,
            Content = content,
            Tags = tags,
            Category = this.Category,
            TtlSeconds = this.TtlSeconds,
            Distance = distance,
            ParentIds = this.ParentIds,
            ChildIds = this.ChildIds,
            ExpType = this.ExpType,
            Dismissed = this.Dismissed,
            DatabaseId = this.DatabaseId,
            AttachedFocuses = this.AttachedFocuses,
            CreatedAt = this.CreatedAt,
            UpdatedAt = updatedAt,
            EvictedAt = this.EvictedAt
        };
    }

    /// <summary>
    /// Creates an evicted version of this item (for memory items in weak zone).
    /// </summary>
    public FocusItem WithEvictedAt(DateTime? evictedAt)
    {
        // UpdatedAt is left as is, so eviction does not count as an update. Passing null makes the
        // item active again.
        return new FocusItem
        {
            Key = this.Key,
            Type = this.Type,
            Content = this.Content,
            Tags = this.Tags,
            Category = this.Category,
            TtlSeconds = this.TtlSeconds,
            Distance = this.Distance,
            ParentIds = this.ParentIds,
            ChildIds = this.ChildIds,
            ExpType = this.ExpType,
            Dismissed = this.Dismissed,
            DatabaseId = this.DatabaseId,
            AttachedFocuses = this.AttachedFocuses,
            CreatedAt = this.CreatedAt,
            UpdatedAt = this.UpdatedAt,
            EvictedAt = evictedAt
        };
    }

    /// <summary>
    /// Creates a copy with updated attached focuses list.
    /// </summary>
    public FocusItem WithAttachedFocuses(List<string> attachedFocuses)
    {
        // The given list is stored as it is, so later changes by the caller show up in this item.
        return new FocusItem
        {
            Key = this.Key,
            Type = this.Type,
            Content = this.Content,
            Tags = this.Tags,
            Category = this.Category,
            TtlSeconds = this.TtlSeconds,
            Distance = this.Distance,
            ParentIds = this.ParentIds,
            ChildIds = this.ChildIds,
            ExpType = this.ExpType,
            Dismissed = this.Dismissed,
            DatabaseId = this.DatabaseId,
            AttachedFocuses = attachedFocuses,
            CreatedAt = this.CreatedAt,
            UpdatedAt = this.UpdatedAt,
            EvictedAt = this.EvictedAt
        };
    }

    /// <summary>
    /// Converts this domain model to a FocusItemSnapshot for serialization/storage.
    /// </summary>
    /// <returns>Snapshot containing all state data</returns>
    public FocusItemSnapshot ToSnapshot()
    {
        // The lists go into the snapshot by reference, so changing them after export also changes
        // this item.
        return new FocusItemSnapshot
        {
            Key = this.Key,
            Type = this.Type,
            Content = this.Content,
            Tags = this.Tags,
            Category = this.Category,
            TtlSeconds = this.TtlSeconds,
            Distance = this.Distance,
            ParentIds = this.ParentIds,
            ChildIds = this.ChildIds,
            ExpType = this.ExpType,
            Dismissed = this.Dismissed,
            DatabaseId = this.DatabaseId,
            AttachedFocuses = this.AttachedFocuses,
            CreatedAt = this.CreatedAt,
            UpdatedAt = this.UpdatedAt
        };
    }
}
