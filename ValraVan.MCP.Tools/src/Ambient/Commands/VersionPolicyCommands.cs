using System.ComponentModel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// L1 immutable request: reads the versioning portion of a WorkUnit's in-effect
/// Policy Posture. When <c>WorkUnit</c> is omitted, the substrate resolves the
/// session's default work unit.
/// </summary>
[Description("Versioning posture read request. Optionally names a WorkUnit; when omitted, the substrate resolves the session's default work unit.")]
public record VersionPolicyGetRequest(string? WorkUnit = null);

/// <summary>
/// L1 immutable request: full-shape versioning-posture write for a WorkUnit.
/// Every enumerated field travels as its own top-level string.
/// </summary>
[Description("Versioning posture write request. Every enumerated field is required as its own top-level argument; omit WorkUnit to target the session's default work unit. Optional top-level arguments (version_scheme, maintenance_accepts, default_stageless) default to semver/patch-only/true to match the canonical shared-vocabulary table.")]
public record VersionPolicySetRequest(
    string WorkUnit,
    [property: Description("One of: conventional, fragment-dir, event-marker, prompt.")]
    string BumpSignalMode,
    [property: Description("One of: per-work-unit, batched.")]
    string GraduationTopology,
    [property: Description("One of: generated, fragments.")]
    string ChangelogSource,
    [property: Description("One of: semver, none.")]
    string VersionScheme = "semver",
    [property: Description("One of: patch-only, patch-or-minor.")]
    string MaintenanceAccepts = "patch-only",
    [property: Description("true or false. Stageless is the instance norm; a L2 grant can broaden per-unit without changing this default.")]
    bool DefaultStageless = true);

/// <summary>
/// L1 immutable response: the versioning-posture view of a WorkUnit's
/// in-effect Policy Posture after a get or a set.
/// </summary>
[Description("Versioning posture read/write response.")]
public record VersionPolicyResponse(
    string WorkUnit,
    bool IsStored,
    string BumpSignalMode,
    bool DefaultStageless,
    string GraduationTopology,
    string ChangelogSource,
    string MaintenanceAccepts,
    string VersionScheme);

/// <summary>
/// L1 immutable response: the record of a manual major-bump ceremony.
/// </summary>
[Description("Major-bump ceremony response: the from/to version lines, the L2 trigger's new seeds value, and an honest Outward-registration outcome (OutwardSucceeded is false when no Representative record exists for the WorkUnit).")]
public record VersionMajorBumpResponse(
    string WorkUnit,
    string FromLine,
    string NewLine,
    string NewLineSeed,
    bool OutwardAttempted,
    bool OutwardSucceeded,
    string OutwardDetail);
