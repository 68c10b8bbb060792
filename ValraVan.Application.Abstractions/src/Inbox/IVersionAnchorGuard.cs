/*
 * Checks a branch update, from its before SHA to its after SHA, for a forced push.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public interface IVersionAnchorGuard
{
    Task CheckForcedPushAsync(string tenantId, string workUnitId, string branch, string beforeSha, string afterSha, CancellationToken ct = default);
}
