namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// EF Core entity for focus_snapshots table — V1.9 / D-47.
/// Deep module: ORM-specific, pure row shape. No business logic.
/// </summary>
public class FocusSnapshotEntity
{
    /// <summary>Snapshot identifier (part of composite PK with FocusKey).</summary>
    public string SnapshotId { get; set; } = "";

    /// <summary>Focus key (part of composite PK). Partitions by session/scope.</summary>
    public string FocusKey { get; set; } = "";

    /// <summary>User who committed this snapshot.</summary>
    public string CommittedBy { get; set; } = "";

    /// <summary>AL-defined focus structure as is JSON payload.</summary>
    public string FocusDataJson { get; set; } = "{}";

    /// <summary>Timestamp of commit.</summary>
    public DateTime CommittedAt { get; set; }

    /// <summary>Memories as is JSON array.</summary>
    public string MemoriesJson { get; set; } = "[]";

    /// <summary>Experience IDs captured at commit (postgres text[]).</summary>
    public string[] ExperienceIds { get; set; } = Array.Empty<string>();

    /// <summary>Optional human-readable summary.</summary>
    public string? Summary { get; set; }

    /// <summary>Parent snapshot ID for undo chain linkage.</summary>
    public string? ParentSnapshotId { get; set; }

    /// <summary>Task progress snapshot as JSON (Task 4, 2026-08-22) — each IAlTask's status+progress, so restoring a snapshot knows what the work state was. Nullable for backward compat.</summary>
    public string? TasksJson { get; set; }

    /// <summary>Metadata as JSON object (e.g., processedBy, csharpMirror).</summary>
    public string? MetadataJson { get; set; }

    /// <summary>Audit log entries as is JSON array (sales contract P1-3).</summary>
    public string AuditLogJson { get; set; } = "[]";
}
