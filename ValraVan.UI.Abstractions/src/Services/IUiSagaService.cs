/*
 * Manages saga instances: lists them, reads one by id, creates one from a steps JSON, and executes
 * or cancels one by saga id.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiSagaService
{
    Task<IReadOnlyList<UiSagaInstance>> ListAsync(CancellationToken ct = default);
    Task<UiSagaInstance?> GetAsync(string sagaId, CancellationToken ct = default);
    /// <summary>
    /// Tenant id is optional here, while user id and email must be given.
    /// </summary>
    Task<string> CreateAsync(string name, string description, string stepsJson, string userId, string? tenantId, string email, CancellationToken ct = default);
    Task ExecuteAsync(string sagaId, CancellationToken ct = default);
    Task CancelAsync(string sagaId, CancellationToken ct = default);
}
