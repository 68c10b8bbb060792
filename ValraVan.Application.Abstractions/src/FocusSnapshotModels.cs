/*
 * Records describing a committed focus snapshot: the full form carries focus data, memories, audit
 * log and tasks as JSON strings, and the lighter summary keeps the commit details with two counts.
 */
namespace ValraVan.Application.Abstractions;

public record FocusCommitSnapshot(
    string SnapshotId,
    string FocusKey,
    DateTime CommittedAt,
    string CommittedBy,
    string Summary,
    string FocusDataJson,
    string MemoriesJson,
    IReadOnlyList<string> ExperienceIds,
    string AuditLogJson,
    string TasksJson,
    Dictionary<string, object?> Metadata);

public record FocusCommitSummary(
    string SnapshotId,
    string FocusKey,
    DateTime CommittedAt,
    string CommittedBy,
    string Summary,
    int MemoryCount,
    int ExperienceCount);
