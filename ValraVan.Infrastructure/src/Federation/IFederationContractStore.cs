using ValraVan.Federation;
namespace ValraVan.Infrastructure.Federation;
public interface IFederationContractStore
{
   /// <summary>
   /// Returns the id of the stored contract; GetAsync takes that id.
   /// </summary>
   Task<string> RecordAsync(FederationContract contract, CancellationToken ct = default);
   Task<FederationContract?> GetAsync(string contractId, CancellationToken ct = default);
   /// <summary>An effective (approved, in-window, not revoked) contract for <paramref name="kind"/>
   /// OUT of self TO the peer — the one a send must comply with. Null permits everything.</summary>
   Task<FederationContract?> FindForSendAsync(string self, string peer, string kind,
      DateTimeOffset now, CancellationToken ct = default);
}
