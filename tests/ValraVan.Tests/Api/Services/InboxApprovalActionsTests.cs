/*
 * Tests ServerInboxService's approve and deny actions with faked collaborators. Build wires three
 * things: a decision service that returns the chosen result with a prior status of Denied and
 * records the decider it received; an inbox that finds one item for correlation approval:r1; and a
 * fixed identity. Each test then checks the reply and whether, and with what status, the approval
 * row was closed.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Tests.Api.Services;

/// <summary>Approve/deny from the inbox: the decision is the signed-in caller's, and a standing one closes the row.</summary>
public sealed class InboxApprovalActionsTests
{
    private static (ServerInboxService Service, Fake<IInboxService> Inbox, List<ApprovalDecider> Deciders) Build(ApprovalDecisionResult outcome)
    {
        var deciders = new List<ApprovalDecider>();
        var (decisions, _) = Fake<IApprovalDecisionService>.Create((_, args) =>
        {
            // The decision service's third argument is the decider. Collecting it lets a test
            // check whose user, tenant and roles the decision carried.
            deciders.Add((ApprovalDecider)args[2]!);
            // PriorStatus Denied is what the already-resolved case reports back as the decision
            // taken elsewhere.
            return new ApprovalDecisionOutcome(outcome, PriorStatus: ApprovalStatus.Denied);
        });
        // Only a lookup by correlation "approval:r1" finds an item. Every other call gets the
        // fake's empty answer.
        var (inbox, inboxFake) = Fake<IInboxService>.Create((name, args) =>
            name == nameof(IInboxService.GetByCorrelationAsync) && (string)args[1]! == "approval:r1"
                ? new List<InboxItem> { new() { Id = Guid.Empty.ToString() } }
                : null);
        // The caller is user u1 in tenant t1 with the single role approver, and the first test
        // expects exactly that identity on the decider.
        var service = new ServerInboxService(inbox, Fake<IPluginDispatcher>.Create().Object, [],
            new TestIdentity("u1", "t1", "approver"), Fake<IInboxApprovalGate>.Create().Object,
            NullLogger<ServerInboxService>.Instance, approvalDecision: decisions);
        return (service, inboxFake, deciders);
    }

    [Fact]
    public async Task A_recorded_decision_closes_the_approval_row()
    {
        var (service, inbox, deciders) = Build(ApprovalDecisionResult.Recorded);

        var result = await service.ApproveApprovalAsync("r1");

        Assert.Equal((true, "Approved."), (result.Success, result.Message));
        Assert.Equal(("u1", "t1", "approver"), (deciders[0].UserId, deciders[0].TenantId, Assert.Single(deciders[0].Roles)));
        // The third argument to CloseApprovalRowAsync is the status text the row is closed with.
        Assert.Equal("Approved", inbox.Calls.Single(c => c.Name == nameof(IInboxService.CloseApprovalRowAsync)).Args[2]);
    }

    [Fact]
    public async Task A_refused_decision_reports_why_and_leaves_the_row()
    {
        var (service, inbox, _) = Build(ApprovalDecisionResult.NotOwner);

        var result = await service.DenyApprovalAsync("r1");

        Assert.Equal((false, "You are not one of this approval's approvers."), (result.Success, result.Error));
        Assert.DoesNotContain(inbox.Calls, c => c.Name == nameof(IInboxService.CloseApprovalRowAsync));
    }

    [Fact]
    public async Task A_decision_taken_elsewhere_is_reported_and_closes_the_row_as_that_decision()
    {
        var (service, inbox, _) = Build(ApprovalDecisionResult.AlreadyResolved);

        var result = await service.ApproveApprovalAsync("r1");

        Assert.Equal((false, "This approval was already denied."), (result.Success, result.Error));
        // Although the caller approved, the row closes as Denied, because that is the prior status
        // the decision service reported.
        Assert.Equal("Denied", inbox.Calls.Single(c => c.Name == nameof(IInboxService.CloseApprovalRowAsync)).Args[2]);
    }
}
