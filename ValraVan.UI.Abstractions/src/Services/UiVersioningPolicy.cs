namespace ValraVan.UI.Abstractions.Services;

/// <summary>The strategy knobs for versioning, as the product offers them.</summary>
public sealed record UiVersioningPolicyConfig(
    string BumpSignalMode,
    string GraduationTopology,
    string ChangelogSource,
    string VersionScheme,
    string MaintenanceAccepts,
    bool DefaultStageless);

/// <summary>One governed work unit's versioning policy, as a grid row.</summary>
public sealed record UiVersioningPolicyRow(string WorkUnitId, UiVersioningPolicyConfig Config);

/// <summary>One work unit's policy as the detail view sees it, including whether
/// it is stored.</summary>
public sealed record UiVersioningPolicyDetail(
    string WorkUnitId,
    UiVersioningPolicyConfig Config,
    bool IsStored);

/// <summary>The outcome of a policy save carried back to the view.</summary>
public sealed record UiVersioningPolicyResult(bool Saved, string Error);
