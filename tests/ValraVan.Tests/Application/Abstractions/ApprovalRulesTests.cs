/*
 * Checks how ApprovalDecider matches approver targets and how approval status names are published.
 * The shared decider is user "alice" in tenant "t1", with role "reviewer" and group "ops". The
 * cases show that role matching is case-sensitive, that a group target "/ops" matches the
 * membership "ops", and that a DocumentOwner target is not matched by the user id.
 */
using ValraVan.Application.Abstractions.Approval;
using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Tests.Application.Abstractions;

public class ApprovalRulesTests
{
    private static readonly ApprovalDecider Decider =
        new("alice", "t1", new[] { "reviewer" }, new[] { "ops" });

    [Theory]
    [InlineData(ApproverTargetType.Role, "reviewer", true)]
    [InlineData(ApproverTargetType.Role, "Reviewer", false)]
    [InlineData(ApproverTargetType.UserId, "alice", true)]
    [InlineData(ApproverTargetType.UserId, "bob", false)]
    [InlineData(ApproverTargetType.Group, "/ops", true)]
    [InlineData(ApproverTargetType.Group, "dev", false)]
    [InlineData(ApproverTargetType.DocumentOwner, "alice", false)]
    public void Decider_matches_target(ApproverTargetType type, string value, bool expected)
        => Assert.Equal(expected, Decider.Matches(new ApproverTarget(type, value)));

    [Fact]
    public void Empty_user_never_matches_and_empty_targets_match_nobody()
    {
        // An empty user id fails even against an empty UserId target, so two blank values never
        // count as a match.
        Assert.False(ApprovalDecider.WithoutMemberships("", "t1").Matches(new ApproverTarget(ApproverTargetType.UserId, "")));
        Assert.False(Decider.MatchesAny(Array.Empty<ApproverTarget>()));
    }

    [Theory]
    [InlineData(ApprovalStatus.Denied, "denied")]
    [InlineData(ApprovalStatus.Expired, "expired")]
    public void Status_names_published_on_ApprovalDecided_stay_canonical(ApprovalStatus status, string published)
        => Assert.Equal(published, status.ToString().ToLowerInvariant());
}
