namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// Structured evaluation result. Carries the outcome plus the rule that matched (if any) and a
/// human-readable reason for audit/status surfacing.
/// </summary>
public record ConsentDecision
{
    /// <summary>The outcome category. See <see cref="ConsentOutcome"/>.</summary>
    public ConsentOutcome Outcome { get; init; }

    /// <summary>
    /// The rule that determined the outcome, when one applied. Null when the outcome was
    /// engine-mode or trust-tier driven with no matching rule, or for a pass-2 default.
    /// </summary>
    public ConsentRule? MatchedRule { get; init; }

    /// <summary>Human-readable explanation suitable for logs/status surfaces.</summary>
    public string? Reason { get; init; }
}
