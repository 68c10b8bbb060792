namespace ValraVan.CollectiveOps.Application;

/// <summary>Result of a synchronous approve: members the step did not drive are listed in <see cref="Skipped"/>.</summary>
public sealed record CollectiveOpApproveResult(bool IsSuccess, string? Error, IReadOnlyList<SkippedMember> Skipped)
{
    public static CollectiveOpApproveResult Fail(string error) => new(false, error, []);
}

/// <summary>A member an approve step left out, with the reason (<c>not_a_member</c>, <c>ineligible</c>).</summary>
public sealed record SkippedMember(string MemberId, string Reason);
