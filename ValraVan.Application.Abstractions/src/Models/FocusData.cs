/*
 * Plain mutable property bags for a stored focus, its items and its memories, with no logic of
 * their own. Non-null strings default to empty, and collections either start as empty lists or
 * stay null. Enum-like values such as Status and Mode are kept as strings.
 */
namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Stored (JSON) snapshot of a focus: the domain <c>Focus</c> with its enums as strings.
/// </summary>
public sealed class FocusData
{
    public string FocusKey { get; set; } = "";
    public string? TenantId { get; set; }
    public string AgentId { get; set; } = "";
    public DateTime? CreatedAt { get; set; }
    public string FocusText { get; set; } = "";
    public float[]? FocusVector { get; set; }
    /// <summary>
    /// A new instance reads "active" until a stored value overwrites it.
    /// </summary>
    public string Status { get; set; } = "active";
    public string? Mode { get; set; }
    public string SceneSetterId { get; set; } = "";
    public FocusTaskListData? TaskList { get; set; }
    public List<FocusItem>? Items { get; set; }
    /// <summary>
    /// The default is taken when the object is built, so a stored record without this value gets
    /// the time it was loaded.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public long Version { get; set; }
    /// <summary>
    /// Set separately from Version; nothing in these classes keeps the two in step.
    /// </summary>
    public long LastPersistedVersion { get; set; }
    public string? TempLeaderId { get; set; }
    public DateTime? ElectionTimestamp { get; set; }
    public string? HandoffSummary { get; set; }
    public string? QuorumStatus { get; set; }
    public string? ParentSnapshotId { get; set; }
    public DateTime? CommittedAt { get; set; }
    public string? CommittedBy { get; set; }
    public string? SnapshotId { get; set; }
    public List<FocusMemoryData>? Memories { get; set; }
    /// <summary>
    /// Not computed from Memories, so the count and the list can differ.
    /// </summary>
    public int MemoryCount { get; set; }
}

/// <summary>Stored form of a focus item.</summary>
public sealed class FocusItem
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Tags { get; set; }
    public string? Content { get; set; }
    public double Distance { get; set; }
    public float[]? Vector { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>Time-to-live in seconds; null means no expiry.</summary>
    public int? Ttl { get; set; }
    public string? ExpType { get; set; }
    /// <summary>
    /// Both start as empty lists, so callers can add without a null check unless stored JSON sets
    /// them to null.
    /// </summary>
    public List<string> ParentIds { get; set; } = [];
    public List<string> ChildIds { get; set; } = [];
    public string? DatabaseId { get; set; }
}

/// <summary>Stored form of a focus memory.</summary>
public sealed class FocusMemoryData
{
    public string Id { get; set; } = "";
    public string Content { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>
    /// A new memory reads "user" when nothing sets its producer.
    /// </summary>
    public string ProducedBy { get; set; } = "user";
    public DateTime CreatedAt { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}
