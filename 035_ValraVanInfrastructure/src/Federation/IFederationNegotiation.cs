using ValraVan.Federation;
namespace ValraVan.Infrastructure.Federation;
public interface IFederationNegotiation
{
   /// <summary>
   /// validFrom and validUntil bound the window in which the contract can become effective.
   /// </summary>
   Task<string> ProposeAsync(string peerFingerprint, System.Collections.Generic.IReadOnlyList<ContractPermit> permits,
      DateTimeOffset validFrom, DateTimeOffset validUntil, string? note, CancellationToken ct = default);
   /// <summary>
   /// Returns a string for the accepted contract, identified by contractId.
   /// </summary>
   Task<string> AcceptAsync(string contractId, CancellationToken ct = default);
}
