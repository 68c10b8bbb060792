using System;
using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// UI-side consumption of the Inbox APPROVAL PROJECTION. The producer-side
/// contract and the correlation rule live in the application abstractions
/// (<see cref="InboxApprovalContract.CorrelationFor"/>).
/// </summary>
public static class UiInboxApproval
{
    /// <summary>True when the item is an approval projection: its content kind
    /// is "approval" and it carries the approval request id parameter. Items
    /// without the parameter are ordinary notification rows.</summary>
    public static bool IsApproval(this UiInboxItem item)
        => item is not null
           && string.Equals(item.ContentType, "approval", StringComparison.OrdinalIgnoreCase)
           && item.OperationParameters?.ContainsKey("approvalRequestId") == true;

    /// <summary>The approval request id carried by the item, or null when
    /// the item has none.</summary>
    public static string? ApprovalRequestId(this UiInboxItem item)
        => item?.OperationParameters is { } p
           && p.TryGetValue("approvalRequestId", out var id)
            ? id
            : null;

    /// <summary>The CorrelationId a connection submit carries for this
    /// approval — keyed by the request id, so it needs no local state.</summary>
    public static string ApprovalCorrelationId(string requestId)
        => InboxApprovalContract.CorrelationFor(requestId);
}
