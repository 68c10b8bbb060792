using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.CollectiveOps.Abstractions
{
    /// <summary>
    /// Membership source: returns candidates for the action
    /// given the action and tenant.
    /// </summary>
    public interface ICollectiveOpCandidateSource
    {
        /// <summary>
        /// Candidates are listed per tenant, so a call covers one tenant only.
        /// </summary>
        Task<IReadOnlyList<CollectiveOpCandidate>> GetCandidatesAsync(
            ActionRef action,
            string tenantId,
            CancellationToken ct = default);
    }
}
