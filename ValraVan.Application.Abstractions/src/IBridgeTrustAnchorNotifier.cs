/*
 * Signals that a tenant's bridge trust anchor changed; it takes only the tenant id.
 */
namespace ValraVan.Application.Abstractions;

public interface IBridgeTrustAnchorNotifier
{
    Task NotifyTrustAnchorChangedAsync(string tenantId, CancellationToken ct = default);
}
