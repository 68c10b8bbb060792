namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// F-U27-APP-04 (scenario 03). The single authority for the approval inbox
/// contract: the content-type marker, the request-id route parameter, and the
/// correlation id an approval item carries and a decide call resolves by.
/// </summary>
public static class InboxApprovalContract
{
    /// <summary>The typed-content marker a pending approval item carries.</summary>
    public const string ContentType = "approval";

    /// <summary>Route parameter carrying the approval request id on
    /// <c>POST /api/v1/inbox/activities/{approvalRequestId}/approve|reject</c>
    /// (F-U27-APP-02).</summary>
    public const string RequestIdParam = "approvalRequestId";

    /// <summary>The correlation id for an approval request. Kept as the one
    /// place it is constructed.</summary>
    public static string CorrelationFor(string requestId) => $"approval:{requestId}";
}
