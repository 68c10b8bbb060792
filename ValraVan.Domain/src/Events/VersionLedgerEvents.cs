/*
 * Describes the history of a version ledger as events, one per transition: ledger creation with
 * its seed version and initial stage, recorded bumps with their level, rule and trigger item,
 * stage changes, pre-release cuts, finalization, spawning a new line, starting a pre-release cycle
 * and line status changes. Each event names its ledger by LedgerId, and each also names a line,
 * which defaults to the main line. The two static classes hold the string values for lines and
 * statuses: VersionLedgerLines builds project lines by prefix and VersionLineStatuses checks a
 * status against its two allowed values.
 */
using System;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Events;

public class VersionLedgerCreatedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string WorkUnitId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    /// <summary>
    /// Unset, a new ledger starts from seed version 0.0.0 in the release stage.
    /// </summary>
    public string SeedLastFinalized { get; init; } = "0.0.0";
    public string InitialStage { get; init; } = "release";

    public string? BoundBranch { get; init; }
    public string? SpawnedFromLine { get; init; }
    public bool Staged { get; init; }
}

public class VersionBumpRecordedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    public string Level { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    /// <summary>
    /// Guid.Empty unless set, since a Guid cannot be null here.
    /// </summary>
    public Guid TriggerItemId { get; init; }
    public string SourceSystem { get; init; } = string.Empty;
    public string? CorrelationId { get; init; }
    public string ContentType { get; init; } = string.Empty;
}

public class VersionStageChangedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    public string FromStage { get; init; } = string.Empty;
    public string ToStage { get; init; } = string.Empty;
}

public class VersionPreReleaseCutEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    public string Stage { get; init; } = string.Empty;

    public string PreReleaseVersion { get; init; } = string.Empty;
    public int Counter { get; init; }
    public string? Notes { get; init; }
}

public class VersionFinalizedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    public string FinalizedVersion { get; init; } = string.Empty;

    public string? Notes { get; init; }
    /// <summary>
    /// Agent-pipeline only: the repo HEAD commit SHA at the moment of finalize,
    /// provided by the agent (out-of-band context manager metadata). This is a
    /// branch-moment fact the daemon cannot compute on its own (it discovers
    /// fixes from events, which a hotfix push would never produce). Optional:
    /// finalize-version omits it and the daemon resolves it from the repo.
    /// </summary>
    public string? AnchorCommitSha { get; init; }
}

public class VersionLineSpawnedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    /// <summary>
    /// Only the parent line has a default; NewLine stays empty unless it is set.
    /// </summary>
    public string ParentLine { get; init; } = VersionLedgerLines.Main;
    public string NewLine { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public class VersionPreReleaseCycleStartedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    public string FromStage { get; init; } = string.Empty;

    public string? Reason { get; init; }
}

public class VersionLineStatusChangedEvent : DomainEvent
{
    public string LedgerId { get; init; } = string.Empty;
    public string Line { get; init; } = VersionLedgerLines.Main;
    public string Status { get; init; } = VersionLineStatuses.Active;
    public string Reason { get; init; } = string.Empty;
}

public static class VersionLineStatuses
{
    public const string Active = "active";
    public const string Maintenance = "maintenance";

    /// <summary>
    /// Comparison is exact and case-sensitive, so "Active" is rejected; a null status compares
    /// unequal to both and returns false.
    /// </summary>
    public static bool IsValid(string status) =>
        status == Active || status == Maintenance;
}

public static class VersionLedgerLines
{
    public const string Main = "main";
    public const string ProjectPrefix = "proj:";

    /// <summary>
    /// Plain concatenation with no checks: ForProject("api") gives "proj:api", and a null root
    /// gives just "proj:".
    /// </summary>
    public static string ForProject(string root) => ProjectPrefix + root;
    /// <summary>
    /// Null returns false instead of throwing; the ordinal prefix test is case-sensitive, so
    /// "PROJ:api" and "main" are false while "proj:" alone is true.
    /// </summary>
    public static bool IsProjectLine(string line) =>
        line is not null && line.StartsWith(ProjectPrefix, StringComparison.Ordinal);
}
