namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Version-lifecycle status for one line or the full surface.</summary>
public record VersionStatusResponse(
    string WorkUnit,
    string Line,
    bool Exists,
    string? WorkingVersion,
    string? CoreVersion,
    string? BoundBranch,
    string? LastRelease,
    string? Stage,
    bool IsStageless,
    string? LineStatus,
    int PendingMajor,
    int PendingMinor,
    int PendingPatch,
    bool HasPendingBumps,
    IReadOnlyList<string> AllLines);

/// <summary>Typed response for the version_publish / version_spawn / version_major_bump verbs.</summary>
/// <param name="WorkUnit">Work-unit identifier the verb ran against.</param>
/// <param name="Version">Resulting version string (published or spawned line).</param>
/// <param name="OutwardAttempted">True iff an outward-transport method was invoked.</param>
/// <param name="OutwardSucceeded">True iff the outward transport reported Success.</param>
/// <param name="OutwardDetail">Human-readable outward status.</param>
public record VersionActionResponse(
    string WorkUnit,
    string Version,
    bool OutwardAttempted,
    bool OutwardSucceeded,
    string OutwardDetail);

/// <summary>Compound parameter set for the version_publish verb.</summary>
/// <param name="WorkUnit">W-YYYYMMDD-NNN or bare YYYYMMDD.</param>
/// <param name="Line">Release line (default main).</param>
/// <param name="Notes">Optional release notes / reason.</param>
/// <param name="RetryOutwardOnly">Re-attempt only the outward seam(s).</param>
public record VersionPublishRequest(
    string WorkUnit,
    string Line = "main",
    string? Notes = null,
    bool RetryOutwardOnly = false);

/// <summary>Compound parameter set for the version_spawn verb.</summary>
/// <param name="WorkUnit">W-YYYYMMDD-NNN or bare YYYYMMDD.</param>
/// <param name="FromLine">Source line.</param>
/// <param name="NewLine">Line to spawn.</param>
/// <param name="BoundBranch">Optional activation-record name.</param>
public record VersionSpawnRequest(
    string WorkUnit,
    string FromLine,
    string NewLine,
    string? BoundBranch = null);

/// <summary>Compound parameter set for the version_major_bump verb.</summary>
/// <param name="WorkUnit">W-YYYYMMDD-NNN or bare YYYYMMDD.</param>
/// <param name="FromLine">Line the major bump is claimed FROM (default main).</param>
/// <param name="Reason">Optional reason.</param>
/// <param name="Stage">Pre-release stage for the next core (default alpha).</param>
public record VersionMajorBumpRequest(
    string WorkUnit,
    string FromLine = "main",
    string? Reason = null,
    string Stage = "alpha");
