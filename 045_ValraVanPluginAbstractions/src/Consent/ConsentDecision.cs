namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>Outcome of a consent evaluation. Replaces the old <c>(bool, string)</c> tuple.</summary>
public enum ConsentOutcome
{
    /// <summary>A rule explicitly granted consent (either a Grant-level rule or a Prompt-level
    /// rule the caller chose to accept), or the plugin's trust level auto-granted it.</summary>
    Granted,

    /// <summary>A rule explicitly denied consent and no higher-priority rule granted it, or a
    /// manifest-declared rule denied it, or the policy default denied an External plugin.</summary>
    Denied,

    /// <summary>A Prompt-level rule matched, which by definition prompts the user. A pure
    /// <see cref="IConsentEngine.EvaluateConsentAsync"/> reports this without promoting it to an
    /// approval; <see cref="IConsentEngine.RequireConsentAsync"/> turns it into
    /// <see cref="Granted"/> or <see cref="Denied"/> based on the caller's
    /// <c>ConsentCallback</c> answer (or throws if no callback is wired).</summary>
    NeedsUserApproval,

    /// <summary>The consent engine is in <c>OnlyInternal</c> mode and the plugin is not
    /// Internal — the whole loaded set is blocked regardless of other rules.</summary>
    BlockedByEngineMode,
}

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
