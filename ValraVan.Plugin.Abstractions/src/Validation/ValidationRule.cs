namespace ValraVan.Plugin.Abstractions.Validation;

/// <summary>
/// A portable validation rule bound to one target of the owning plugin: a typed check
/// (<see cref="Kind"/> with its <see cref="Params"/>), an optional applicability condition,
/// the severity and the points where it is enforced (none means everywhere).
/// </summary>
public sealed record ValidationRule(
    string Code,
    string PluginKey,
    ValidationTargetRef Target,
    ValidationRuleKind Kind,
    IReadOnlyDictionary<string, string> Params,
    string? Condition,
    ValidationSeverity Severity,
    IReadOnlyDictionary<string, string> Message,
    IReadOnlyList<ValidationEnforcementPoint> Enforcement)
{
    /// <summary>Kind parameters (e.g. regex, min/max, scheme); empty when none were given.</summary>
    public IReadOnlyDictionary<string, string> Params { get; init; } = Params ?? new Dictionary<string, string>();

    /// <summary>Localized messages keyed by language (e.g. "en"); empty when none were given.</summary>
    public IReadOnlyDictionary<string, string> Message { get; init; } = Message ?? new Dictionary<string, string>();

    /// <summary>Enforcement points; empty means every point.</summary>
    public IReadOnlyList<ValidationEnforcementPoint> Enforcement { get; init; } = Enforcement ?? [];

    /// <summary>Name of the context schema the rule was written against, when known.</summary>
    public string? SchemaName { get; init; }
}

/// <summary>The target a rule binds: a kind and the target's code on the plugin's surface.</summary>
public sealed record ValidationTargetRef(ValidationTargetKind Kind, string Code);
