using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>A committed <c>ValidationRule</c> payload for publish/dry-run.</summary>
public sealed record UiValidationRuleDraft(
    string Code,
    string PluginKey,
    string TargetKind,
    string TargetCode,
    string Kind,
    IReadOnlyDictionary<string, string> Params,
    string? Condition,
    string Severity,
    IReadOnlyDictionary<string, string> Message,
    IReadOnlyList<string> Enforcement);

/// <summary>Outcome of an atomic validation-rules draft publish.</summary>
public sealed record UiRulePublishResult(bool Published, int Version, IReadOnlyList<string> Findings);

/// <summary>Outcome of a non-binding dry run of candidate rules.</summary>
public sealed record UiRuleDryRunResult(
    bool Ok,
    int Swept,
    int Applicable,
    int Violated,
    IReadOnlyList<string> Samples,
    IReadOnlyList<string> Findings);

/// <summary>editor-save validation hint (non-blocking).</summary>
public sealed record UiValidationHint(string TargetCode, string Severity, string Message);

/// <summary>
/// The platform's vocabulary for the version/changelog/graduation domains.
/// </summary>
public sealed record UiVersioningPolicyVocabulary(
    IReadOnlyList<string> BumpSignalModes,
    IReadOnlyList<string> GraduationTopologies,
    IReadOnlyList<string> ChangelogSources,
    IReadOnlyList<string> VersionSchemes,
    IReadOnlyList<string> MaintenanceAcceptsModes);
