/*
 * Lists a tenant's stored plugin drafts as UI records and records reviewer decisions on them.
 * Approval first deploys the draft and only marks it Approved in the store once deployment reports
 * success. Rejection only updates the stored review status. Both decisions look the draft up by
 * id, do nothing if it is not found, and throw if it belongs to another tenant.
 */
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side implementation of <see cref="IUiPluginReviewService"/>.
/// Reads and writes plugin drafts via <see cref="IPluginDraftStore"/>,
/// and triggers real deployment via <see cref="IPluginDeploymentService"/>
/// when a draft is approved.
/// </summary>
public sealed class ServerPluginReviewService : IUiPluginReviewService
{
    /// <summary>
    /// Supplies drafts for listing and tenant checks, and receives the review status, reviewer and
    /// note.
    /// </summary>
    private readonly IPluginDraftStore _store;
    private readonly IPluginDeploymentService _deploymentService;
    private readonly ILogger<ServerPluginReviewService> _logger;

    public ServerPluginReviewService(
        IPluginDraftStore store,
        IPluginDeploymentService deploymentService,
        ILogger<ServerPluginReviewService> logger)
    {
        _store = store;
        _deploymentService = deploymentService;
        _logger = logger;
    }

    public async Task<IReadOnlyList<UiPluginDraft>> ListAsync(
        string tenantId, CancellationToken ct = default)
    {
        var all = await _store.ListByTenantAsync(tenantId, ct);
        // Each stored draft becomes one UI record in store order; the status enum is passed as
        // lower-case text, so Approved becomes "approved".
        return all
            .Select(d => new UiPluginDraft(
                d.DraftId, d.Key, d.Description, d.TrustLevel, d.Capabilities,
                d.ScaffoldedBy, d.ScaffoldedAt, d.OutDir, d.Status.ToString().ToLowerInvariant(),
                d.ReviewedBy, d.ReviewedAt, d.ReviewNote))
            .ToList();
    }

    public async Task ApproveAsync(
        string tenantId, string draftId, string reviewedBy, string? note,
        CancellationToken ct = default)
    {
        // The lookup is by draft id alone, so the tenant match below is the only thing tying the
        // draft to the caller's tenant.
        var existing = await _store.GetAsync(draftId, ct);
        // An unknown draft id returns quietly, with no deployment and no exception.
        if (existing is null) return;
        if (existing.TenantId != tenantId)
            throw new InvalidOperationException("Draft belongs to a different tenant");

        // Trigger real deployment
        var deployment = await _deploymentService.DeployAsync(draftId, ct);

        // On a failed deployment the stored status is left unchanged; the failure is logged and
        // thrown so the caller sees the deployment error.
        if (!deployment.Success)
        {
            _logger.LogWarning(
                "approve draftId={DraftId} key={Key} reviewedBy={ReviewedBy} outcome=deploy-failed error={Error}",
                draftId, existing.Key, reviewedBy, deployment.Error);
            throw new InvalidOperationException(
                $"Deployment failed for '{existing.Key}': {deployment.Error}");
        }

        // The review is written only after a successful deploy; with no reviewer note, the note
        // records the timing, for example "deployed in 850ms".
        await _store.UpdateReviewAsync(
            draftId, PluginDraftStatus.Approved, reviewedBy,
            note ?? $"deployed in {deployment.DurationMs}ms", ct);

        _logger.LogInformation(
            "approve draftId={DraftId} key={Key} pluginName={PluginName} reviewedBy={ReviewedBy} durationMs={DurationMs} outcome=ok",
            draftId, existing.Key, deployment.PluginName, reviewedBy, deployment.DurationMs);
    }

    /// <summary>
    /// Rejection never calls the deployment service.
    /// </summary>
    public Task RejectAsync(
        string tenantId, string draftId, string reviewedBy, string? note,
        CancellationToken ct = default)
        => UpdateAsync(tenantId, draftId, PluginDraftStatus.Rejected, reviewedBy, note, ct);

    /// <summary>
    /// Shared review path: missing drafts are ignored and cross-tenant drafts throw before the
    /// store is updated.
    /// </summary>
    private async Task UpdateAsync(
        string tenantId, string draftId, PluginDraftStatus status,
        string reviewedBy, string? note, CancellationToken ct)
    {
        var existing = await _store.GetAsync(draftId, ct);
        if (existing is null) return;
        if (existing.TenantId != tenantId)
            throw new InvalidOperationException("Draft belongs to a different tenant");
        await _store.UpdateReviewAsync(draftId, status, reviewedBy, note, ct);
    }
}
