namespace ValraVan.UI.Abstractions.Services;

/// <summary>Outcome of firing one transition; error fields are null on success.</summary>
public sealed record UiLifecycleFireResult(
    bool Success,
    string? FromStateId,
    string? ToStateId,
    string? ErrorCode,
    string? ErrorMessage,
    IReadOnlyList<string> DriftedMemberIds);

/// <summary>Handle of a launched collective operation: its id, member count and first status.</summary>
public sealed record UiCollectiveOpLaunchResult(string OpId, int Total, string FirstStatus);

/// <summary>Outcome of approving a collective operation, with the members that drifted away.</summary>
public sealed record UiCollectiveOpApproveResult(
    int TotalPending,
    int Approved,
    int Achieved,
    int Failed,
    IReadOnlyList<UiDriftedMember> Drifted);

/// <summary>A member the approve step skipped, and why.</summary>
public sealed record UiDriftedMember(string MemberId, string Reason);

/// <summary>One member's outcome within a collective operation.</summary>
public sealed record UiCollectiveOpMemberStatus(string Id, string Outcome, string? LastError);
