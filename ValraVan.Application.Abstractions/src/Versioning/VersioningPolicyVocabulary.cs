namespace ValraVan.Application.Abstractions.Versioning;

/// <summary>
/// Closed vocabularies for the <see cref="VersioningPolicyConfig"/> axes plus the core-coherence
/// validator. Each list is the set of values accepted for that axis; <see cref="Validate"/> rejects a
/// config whose value is not a member.
/// </summary>
public static class VersioningPolicyVocabulary
{
    /// <summary>How promotion-triggering changes are detected.</summary>
    public static readonly IReadOnlyList<string> BumpSignalModes =
    [
        "inbox-event",
        "conventional-commits",
        "label-driven",
        "manual",
    ];

    /// <summary>Branch topology around graduations.</summary>
    public static readonly IReadOnlyList<string> GraduationTopologies =
    [
        "major-branch",
        "trunk",
        "tag-only",
    ];

    /// <summary>Source of curated changelog entries.</summary>
    public static readonly IReadOnlyList<string> ChangelogSources =
    [
        "inbox-resolved",
        "conventional-commits",
        "none",
    ];

    /// <summary>Version-string format.</summary>
    public static readonly IReadOnlyList<string> VersionSchemes =
    [
        "semver",
        "calver",
    ];

    /// <summary>What kinds of maintenance may land on the live line between graduations.</summary>
    public static readonly IReadOnlyList<string> MaintenanceAcceptsModes =
    [
        "patch-only",
        "any",
    ];

    /// <summary>
    /// Returns (<c>true</c>, <c>null</c>) when <paramref name="config"/> is valid; otherwise
    /// (<c>false</c>, <c>error</c>) carrying a human-readable reason naming the offending axis and value.
    /// </summary>
    public static (bool IsValid, string? Error) Validate(VersioningPolicyConfig config)
    {
        // A null config throws instead of returning (false, error); the tuple result is reserved
        // for bad axis values.
        ArgumentNullException.ThrowIfNull(config);

        // Checks run in axis order and stop at the first failure, so a config with several bad
        // values reports only the first one; fixing it may then surface the next.
        if (!BumpSignalModes.Contains(config.BumpSignalMode, StringComparer.Ordinal))
            return (false, Reject("BumpSignalMode", config.BumpSignalMode, BumpSignalModes));
        if (!GraduationTopologies.Contains(config.GraduationTopology, StringComparer.Ordinal))
            return (false, Reject("GraduationTopology", config.GraduationTopology, GraduationTopologies));
        if (!ChangelogSources.Contains(config.ChangelogSource, StringComparer.Ordinal))
            return (false, Reject("ChangelogSource", config.ChangelogSource, ChangelogSources));
        if (!VersionSchemes.Contains(config.VersionScheme, StringComparer.Ordinal))
            return (false, Reject("VersionScheme", config.VersionScheme, VersionSchemes));
        if (!MaintenanceAcceptsModes.Contains(config.MaintenanceAccepts, StringComparer.Ordinal))
            return (false, Reject("MaintenanceAccepts", config.MaintenanceAccepts, MaintenanceAcceptsModes));

        // Only membership per axis is checked; no combination of values is rejected.
        return (true, null);
    }

    /// <summary>
    /// Lists every allowed value in declared order, e.g. "VersionScheme: 'x' is not a recognized
    /// value. Allowed: semver, calver."
    /// </summary>
    private static string Reject(string axis, string value, IReadOnlyList<string> allowed)
        => $"{axis}: '{value}' is not a recognized value. Allowed: {string.Join(", ", allowed)}.";
}
