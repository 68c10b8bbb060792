/*
 * Immutable records reporting a publish outcome with its version and lint findings.
 */
using System.Collections.Generic;

namespace ValraVan.Lifecycle.Application;

public sealed record SchemePublishResult(bool Published, int Version, IReadOnlyList<LintFinding> Findings);

public sealed record LintFinding(string Code, string Detail);
