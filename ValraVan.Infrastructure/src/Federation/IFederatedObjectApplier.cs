namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Applies a trust-cleared, decrypted arrival to local state. One implementation per
/// <see cref="ValraVan.Federation.FederatedObjectType"/>.
/// </summary>
public interface IFederatedObjectApplier
{
   /// <summary>
   /// Kind selects which applier handles an arrival, so each value must be unique among registered
   /// appliers.
   /// </summary>
   string Kind { get; }

   Task ApplyAsync(FederatedArrival arrival, CancellationToken ct);
}
