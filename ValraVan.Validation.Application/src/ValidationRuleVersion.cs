using ValraVan.Plugin.Abstractions.Validation;

namespace ValraVan.Validation.Application;

/// <summary>
/// Одна версия правила в реестре. Неизменна после записи; ретайр — флаг, не удаление.
/// </summary>
public sealed record ValidationRuleVersion(
    ValidationRule Rule,
    int Version,
    bool Retired,
    DateTime CreatedAt);
