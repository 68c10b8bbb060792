using System.Collections.Generic;

namespace ValraVan.Validation.Application;

/// <summary>Aggregate outcome of a dry run of one rule.</summary>
public sealed record DryRunResult(
    string RuleCode,
    int Swept,
    int Applicable,
    int Violated,
    IReadOnlyList<DryRunViolation> Samples);
