namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Pull-style pending counter for the federation "needs your attention" chip.
/// </summary>
public interface IFederationBacklog
{
   /// <summary>
   /// Counts items from one peer fingerprint that still await action, for one tenant.
   /// </summary>
   Task<int> CountWaitingAsync(string tenantId, string fromFingerprint, CancellationToken ct = default);
}
