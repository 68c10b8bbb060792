/*
 * Signals that a user's bridge assignment changed within a tenant.
 */
namespace ValraVan.Application.Abstractions;

public interface IBridgeAssignmentNotifier
{
    Task NotifyAssignmentChangedAsync(string tenantId, string userSub, CancellationToken ct = default);
}
