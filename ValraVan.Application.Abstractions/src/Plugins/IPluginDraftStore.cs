/*
 * Persists plugin drafts and their review state. Drafts are saved, fetched by id (the result may
 * be null) and listed per tenant. A review records a status, the reviewer and an optional note.
 */
using System.Text.Json.Serialization;

namespace ValraVan.Application.Abstractions.Plugins;

public enum PluginDraftStatus
{
    Drafted = 0,
    Approved = 1,
    Rejected = 2,
}

public interface IPluginDraftStore
{
    Task SaveAsync(PluginDraft draft, CancellationToken ct = default);
    Task<PluginDraft?> GetAsync(string draftId, CancellationToken ct = default);
    Task<IReadOnlyList<PluginDraft>> ListByTenantAsync(string tenantId, CancellationToken ct = default);
    Task UpdateReviewAsync(string draftId, PluginDraftStatus status, string reviewedBy, string? note, CancellationToken ct = default);
}
