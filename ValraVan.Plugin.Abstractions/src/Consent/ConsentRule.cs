namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// An effective consent rule. <c>Plugin</c>/<c>Capability</c>/<c>Operation</c>/<c>OperationString</c>
/// are optional match selectors — <c>null</c> in any field means "don't match by this field". Rules
/// are combined with AND across the fields that are set; more populated fields means higher
/// specificity.
///
/// <c>ExpiresAt</c> short-lives rules that are meant to lapse. Null means no expiry (the default).
///
/// <para>
/// <see cref="Specificity"/> and <see cref="NamesOp"/> are derived (computed) properties so callers
/// only set the inputs. <see cref="Specificity"/> scores a rule as <c>4*Plugin + 2*Capability + 1*Operation</c>
/// (the enum and the string count equally), and <see cref="NamesOp"/> is <c>true</c> when the
/// capability or either operation field is set.
/// </para>
/// </summary>
public record ConsentRule
{
    /// <summary>Plugin name to match, e.g. <c>"ValraVan.Plugin.Pcf"</c>, or <c>null</c> for any plugin.</summary>
    public string? PluginName { get; init; }

    /// <summary>
    /// Capability token to match, e.g. <c>"load-content"</c> or <c>"activate"</c>, or <c>null</c>
    /// for any capability. Matched case-insensitively.
    /// </summary>
    public string? Capability { get; init; }

    /// <summary>Operation-level selector, or <c>null</c> for any operation. Specificity-scored.</summary>
    public PluginOperation? Operation { get; init; }

    /// <summary>
    /// A free-form operation string the host supplied, matched through
    /// <see cref="ValraVan.Plugin.Abstractions.Operations.OperationStringMapper"/>. Counts for
    /// the same Specificity unit as <see cref="Operation"/>.
    /// </summary>
    public string? OperationString { get; init; }

    /// <summary>The consent level of this rule.</summary>
    public ConsentLevel Level { get; init; }

    /// <summary>Where this rule came from; breaks specificity ties deterministically.</summary>
    public ConsentRuleSource Source { get; init; }

    /// <summary>
    /// UTC time after which this rule no longer applies. <c>null</c> means the rule never
    /// expires — the default.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Derived: <c>4*Plugin + 2*Capability + 1*Operation</c>, where Operation counts when
    /// either the typed <see cref="Operation"/> or the string <see cref="OperationString"/> is set.</summary>
    public int Specificity =>
        (PluginName is null ? 0 : 4)
        + (Capability   is null ? 0 : 2)
        + (Operation is null && OperationString is null ? 0 : 1);

    /// <summary>Derived: <c>true</c> when <see cref="Capability"/>, <see cref="Operation"/> or
    /// <see cref="OperationString"/> is non-null.</summary>
    public bool NamesOp => Capability is not null || Operation is not null || OperationString is not null;

    /// <summary>
    /// True when <see cref="ExpiresAt"/> is set and in the past. A plain computed property so
    /// tests can assert it directly.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && DateTime.UtcNow > ExpiresAt.Value;

    /// <summary>
    /// True when this rule applies to the given plugin/capability/operation with no operationString
    /// supplied. Non-null fields must equal the corresponding request values (case-insensitive for
    /// strings; exact for the enum); null fields are ignored. An operationString-bearing query
    /// requires the four-arg overload.
    /// </summary>
    public bool Matches(string pluginName, string capability, PluginOperation operation)
        => Matches(pluginName, capability, operation, (string?)null);

    /// <summary>
    /// Four-arg match overload. When the typed <see cref="Operation"/> does not match and
    /// <see cref="OperationString"/> is non-null, the match goes through
    /// <see cref="ValraVan.Plugin.Abstractions.Operations.OperationStringMapper.MatchesCategory"/>
    /// using the supplied <paramref name="operationString"/>.
    /// </summary>
    public bool Matches(string pluginName, string capability, PluginOperation operation, string? operationString)
    {
        // Matches never looks at ExpiresAt, so an expired rule still matches; callers must filter
        // on IsExpired themselves. A null selector skips the check. The comparison is ordinal and
        // ignores case, so "valravan.plugin.pcf" matches "ValraVan.Plugin.Pcf" in any culture.
        if (PluginName is not null && !string.Equals(PluginName, pluginName, StringComparison.OrdinalIgnoreCase))
            return false;
        // A rule with only Capability set (Specificity 2) matches this capability for every
        // plugin.
        if (Capability is not null && !string.Equals(Capability, capability, StringComparison.OrdinalIgnoreCase))
            return false;
        // Plugin and capability are rejected first, so the operation check and the string mapper
        // only run for rules that already pass both.
        return MatchesOperation(operation, operationString);
    }

    /// <summary>
    /// The typed Operation and OperationString are alternatives here, not ANDed like plugin and
    /// capability. A rule setting both matches when either one matches. A rule that sets only
    /// OperationString never matches a three-argument call, because that call passes a null
    /// operationString.
    /// </summary>
    private bool MatchesOperation(PluginOperation operation, string? operationString)
    {
        // No operation constraints at all -> wildcard.
        if (Operation is null && OperationString is null) return true;

        // Typed operation matches if exactly equal.
        if (Operation is PluginOperation ro && ro == operation) return true;

        // String match only consumes when the host provided an operationString.
        if (OperationString is null || operationString is null) return false;

        // The request's string goes first and the rule's pattern (possibly ending in "*") goes
        // second. Swapping them would treat the caller's value as the pattern. This is reached
        // only when both strings are present and the typed operation did not match.
        return ValraVan.Plugin.Abstractions.Operations.OperationStringMapper.MatchesCategory(
            operationString, OperationString);
    }
}
