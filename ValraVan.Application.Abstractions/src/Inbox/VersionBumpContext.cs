/*
 * Immutable positional records with no logic of their own; equality compares every field by value,
 * and callers that build them positionally depend on parameter order.
 */
namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Everything after ChildTitle is optional and defaults to null, so each such field may be absent.
/// </summary>
public sealed record VersionBumpContext(
    string TenantId, string Source, string UnitOfWork, Guid ChildItemId, string ContentType,
    string CorrelationId, string ChildTitle, string Branch = null, string CandidateUnitOfWork = null,
    string HeadBranch = null, IReadOnlyList<string> ChangedPaths = null, int? PullRequestNumber = null,
    int? PushCommitCount = null, string ConventionalCommitText = null, IReadOnlyList<string> PullRequestLabels = null);

public sealed record VersionRule(string RuleId, string BumpLevel, string StageTransition, bool LineSpawn);

/// <summary>
/// Repeats the three VersionRule outcome fields, plus an Enabled flag.
/// </summary>
public sealed record VersionRuleOverride(
    Guid Id, string TenantId, string Source, string ContentType,
    string BumpLevel, string StageTransition, bool LineSpawn, bool Enabled);

public sealed record VersionFinalizeResult(
    string WorkUnitId, string Version, bool OutwardAttempted, bool OutwardSucceeded, string OutwardDetail);
