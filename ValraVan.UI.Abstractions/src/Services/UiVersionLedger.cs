using System;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>The current version ledger of one work unit, for the UI projection.</summary>
public sealed record UiVersionLedger(
    string WorkUnitId,
    string Source,
    string UnitOfWork,
    string Line,
    string BoundBranch,
    string SpawnedFromLine,
    string WorkingVersion,
    string CoreVersion,
    string LastRelease,
    DateTime? LastReleaseAtUtc,
    string Stage,
    string Status,
    int PendingMajor,
    int PendingMinor,
    int PendingPatch,
    bool HasPendingBumps,
    bool PublishClosesCycle,
    bool IsStageless);
