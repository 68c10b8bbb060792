namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for unified sync cursor — one row per origin identifier.
/// Tracks the last processed offset for bidirectional JSONL ↔ DB synchronization.
/// Origins: "al-session", "storage", "user-snapshot".
/// </summary>
public class SyncCursorEntity
{
    /// <summary>Origin identifier (primary key): "al-session", "storage", "user-snapshot".</summary>
    public string Origin { get; set; } = "";

    /// <summary>Last processed line/item offset (zero-based count).</summary>
    public long Offset { get; set; }

    /// <summary>
    /// Set at construction; writers have to refresh it on each advance or it keeps the creation
    /// time.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
