/*
 * Checks InboxApprovalGate against a faked rule store holding one enabled Approval rule whose
 * title pattern "deploy[" is not a valid regular expression. The gate must still require approval
 * for the matching item. User u1 lacks the release-manager role, so that user cannot approve.
 */
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Inbox;

namespace ValraVan.Tests.Api.Services;

/// <summary>The tenant's approval-gate rules deciding whether an inbox item needs approval.</summary>
public sealed class InboxApprovalGateTests
{
    [Fact]
    public async Task A_gate_whose_title_pattern_does_not_compile_still_requires_approval()
    {
        var rule = new InboxRuleData(Guid.NewGuid(), "t1", "deploys", "[]", "[]", "deploy[", null, "Approval", "",
            "[\"role:release-manager\"]", null, 0, true, DateTime.UtcNow, null);
        // Every call on the store answers with this one rule.
        var (store, _) = Fake<IInboxRuleAdminStore>.Create((_, _) => new List<InboxRuleData> { rule });
        var gate = new InboxApprovalGate(store, new TestIdentity("u1", "t1"));

        var decision = await gate.EvaluateAsync("github", "github.deployment", "deploy api", "", "u1");

        Assert.Equal(new InboxGateDecision(RequiresApproval: true, CallerCanApprove: false), decision);
    }
}
