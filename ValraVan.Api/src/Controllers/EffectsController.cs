/*
 * Immutable request shapes, holding an operation name, optional fields for approving, rejecting,
 * deferring or requesting approval of inbox items, and a challenge id with a code.
 */
namespace ValraVan.Api.Controllers;

public record ExecuteOperationRequest
{
    public string Operation { get; init; }
}

public record ApproveInboxRequest
{
    public string? OtpCode { get; init; }
}

public record RejectInboxRequest
{
    public string? Reason { get; init; }
}

public record DeferInboxRequest
{
    public string? Note { get; init; }
}

public record RequestApprovalInboxRequest
{
    public string? TemplateId { get; init; }
    public string? Reason { get; init; }
}

/// <summary>
/// Unlike the init-only records above, both values must be passed to the constructor.
/// </summary>
public sealed record OtpVerifyRequest(string ChallengeId, string Code);
