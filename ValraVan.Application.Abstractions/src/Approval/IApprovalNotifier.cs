#if !NETSTANDARD2_1
#nullable enable
#endif

using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Abstractions.Approval;

/// <summary>
/// One transport for delivering approval requests to approvers.
/// A concrete implementation is a connector plugin's job — <c>IApprovalNotifier</c> is
/// the transport seam.
/// </summary>
/// <remarks>
/// <para>An implementation must not silently report delivery as success: a delivery that
/// did not happen has to return <c>false</c> so the request stays pending and
/// undelivered.</para>
/// </remarks>
public interface IApprovalNotifier
{
    /// <summary>
    /// Deliver <paramref name="request"/> to its approvers. Returns <c>true</c> only when
    /// delivery is confirmed. Returns <c>false</c> when the recipient could not be
    /// resolved or reached.
    /// </summary>
    Task<bool> DeliverAsync(ApprovalRequest request, CancellationToken ct = default);

    /// <summary>
    /// Channel discriminator (<see cref="ApprovalChannelKeys"/>). A connector plugin that
    /// delivers over its own channel supplies its own key here.
    /// </summary>
    string ChannelKey { get; }

    /// <summary>
    /// Whether this notifier actually reads each approver reference to address a named
    /// approver — as opposed to shipping every delivery to a single endpoint regardless
    /// of the reference.
    /// </summary>
    /// <remarks>
    /// <para>Defaults to <c>false</c>; notifiers that address individual approvers
    /// override it.</para>
    /// </remarks>
    public bool CanAddressApprovers => false;
}
