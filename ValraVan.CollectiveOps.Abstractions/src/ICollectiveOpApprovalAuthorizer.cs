/*
 * Contract deciding, asynchronously, whether an actor's scope may approve a given collective
 * operation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.CollectiveOps.Abstractions
{
    public interface ICollectiveOpApprovalAuthorizer
    {
        Task<bool> CanApproveAsync(
            OperationScope actor,
            CollectiveOperation op,
            CancellationToken ct = default);
    }
}
