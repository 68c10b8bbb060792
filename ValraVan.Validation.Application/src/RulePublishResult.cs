namespace ValraVan.Validation.Application;

/// <summary>
/// Исход публикации: признак <see cref="Published"/>, номер версии и найденные замечания линтера.
/// </summary>
public sealed record RulePublishResult(
    bool Published,
    int Version,
    IReadOnlyList<RuleLintFinding> Findings);
