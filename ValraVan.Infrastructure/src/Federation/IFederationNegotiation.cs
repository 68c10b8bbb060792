using ValraVan.Federation;
namespace ValraVan.Infrastructure.Federation;
public interface IFederationNegotiation
{
   /// <summary>
   /// validFrom and validUntil bound the window in which the contract can become effective.
   /// Returns null once the offer has left, or the reason it did not.
   /// </summary>
   Task<string?> ProposeAsync(string peerFingerprint, System.Collections.Generic.IReadOnlyList<ContractPermit> permits,
      DateTimeOffset validFrom, DateTimeOffset validUntil, string? note, CancellationToken ct = default);
   /// <summary>
   /// Returns null once contractId is countersigned and sent back, or the reason it was not.
   /// </summary>
   Task<string?> AcceptAsync(string contractId, CancellationToken ct = default);
}
