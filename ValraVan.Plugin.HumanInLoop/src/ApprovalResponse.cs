namespace ValraVan.Plugin.HumanInLoop;

/// <summary>
/// Result of an approval request.
/// 
/// CONTRACT
/// --------
/// This DTO represents the result of waiting for human approval.
/// 
/// Invariants:
/// - If <c>status</c> is <c>approved</c>, approvalToken may be present.
/// - The caller (plugin) must validate the token using <see cref="IApprovalTokenIssuer.VerifyToken"/>.
/// 
/// SEE ALSO
/// --------
/// <seealso cref="ApprovalRequest"/>, <seealso cref="IApprovalHandler"/>, <seealso cref="IApprovalTokenIssuer"/>
/// </summary>
public sealed record ApprovalResponse
{
    /// <summary>
    /// Request identifier.
    /// </summary>
    public string requestId { get; init; }

    /// <summary>
    /// Outcome of the approval request: "approved" or "rejected".
    /// </summary>
    public string status { get; init; }

    /// <summary>
    /// Optional approval token. Present only when status is "approved" and token issuance is enabled.
    /// Format: payload.signature where payload contains request context claims.
    /// </summary>
    public string approvalToken { get; init; }

    /// <summary>
    /// Optional reviewer hint or reason for rejection, for observability.
    /// </summary>
    public string hint { get; init; }

    /// <summary>
    /// Creates an ApprovalResponse with the specified request ID, status, approval token, and hint.
    /// </summary>
    /// <param name="requestId">The identifier of the approval request.</param>
    /// <param name="status">The approval status (e.g., "approved" or "rejected").</param>
    /// <param name="approvalToken">An optional approval token for authorization.</param>
    /// <param name="hint">An optional hint or comment about the approval decision.</param>
    public ApprovalResponse(string requestId, string status, string approvalToken, string hint)
    {
        // Parameters share the property names exactly, so `this.` is required; without it each
        // line assigns the parameter to itself and the property stays null. Nothing is checked:
        // null, empty, or a status other than "approved" or "rejected" is stored as given.
        this.requestId = requestId;
        this.status = status;
        this.approvalToken = approvalToken;
        this.hint = hint;
    }

    /// <summary>
    /// Deconstructs the response into its request ID, status, approval token, and hint.
    /// </summary>
    /// <param name="requestId">The identifier of the approval request.</param>
    /// <param name="status">The approval status.</param>
    /// <param name="approvalToken">The optional approval token.</param>
    /// <param name="hint">The optional hint or comment.</param>
    public void Deconstruct(out string requestId, out string status, out string approvalToken, out string hint)
    {
        // A record with its own constructor gets no generated Deconstruct. This one keeps
        // constructor order, so `var (id, status, token, hint) = response` round-trips. Generated
        // equality still compares all four values, token and hint included.
        requestId = this.requestId;
        status = this.status;
        approvalToken = this.approvalToken;
        hint = this.hint;
    }
}
