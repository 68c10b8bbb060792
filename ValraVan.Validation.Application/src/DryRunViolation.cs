namespace ValraVan.Validation.Application;

/// <summary>
/// Диагностика превью: объект, к которому она относится, и описание проблемы.
/// </summary>
public sealed record DryRunViolation(Guid EntityId, string Detail);
