using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Versioning;

/// <summary>
/// Versioning strategy for a tenant or one work unit. Each axis takes a value from
/// <see cref="VersioningPolicyVocabulary"/>; a new config holds the built-in defaults.
/// </summary>
public sealed record VersioningPolicyConfig
{
    public string BumpSignalMode { get; init; } = "inbox-event";
    public string GraduationTopology { get; init; } = "major-branch";
    public string ChangelogSource { get; init; } = "inbox-resolved";
    public string VersionScheme { get; init; } = "semver";
    public string MaintenanceAccepts { get; init; } = "patch-only";
    public bool DefaultStageless { get; init; } = true;
}

/// <summary>A project found in a repository by its manifest; DeclaredVersion is null when none is readable.</summary>
public sealed record DetectedProject(
    string Id,
    string Root,
    string Language,
    string? ManifestPath,
    SemVer? DeclaredVersion);

/// <summary>A version line that a set of changed paths is attributed to.</summary>
public sealed record AttributedLine(
    string Line,
    string? ProjectId,
    IReadOnlyList<string> Paths);
