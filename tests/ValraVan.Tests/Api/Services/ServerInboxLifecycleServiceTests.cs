/*
 * Tests the server-side inbox lifecycle service through fakes. A resolver always returns one fixed
 * aggregate, an approval gate returns a chosen decision, and the lifecycle and audit fakes record
 * their calls. Reading must carry the domain status, escalation level and gate flags into the UI
 * model. Resolving must consult the gate before the lifecycle service is called.
 */
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Audit;
using ValraVan.Domain.Inbox;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.Tests.Api.Services;

/// <summary>The inbox lifecycle page: aggregate mapping and the approval gate on resolve.</summary>
public sealed class ServerInboxLifecycleServiceTests
{
    /// <summary>
    /// An escalated aggregate at level 2, so the mapped status and level differ from the initial
    /// lifecycle defaults.
    /// </summary>
    private static readonly InboxAggregate Aggregate = InboxAggregate.Rehydrate(
        Guid.NewGuid(), "t1", "github:o/r#7", "pull_request",
        new RemoteSnapshot { Title = "Fix", Source = "github" },
        LocalLifecycle.Initial() with { Status = LocalStatus.Escalated, EscalationLevel = 2 },
        DateTime.UtcNow, DateTime.UtcNow);

    private static (ServerInboxLifecycleService Service, Fake<IInboxLifecycleService> Lifecycle, Fake<IAuditLogger> Audit)
        Build(InboxGateDecision gate)
    {
        var (lifecycle, lifecycleFake) = Fake<IInboxLifecycleService>.Create();
        var (resolver, _) = Fake<IInboxAggregateResolver>.Create((_, _) => Aggregate);
        var (approvals, _) = Fake<IInboxApprovalGate>.Create((_, _) => gate);
        var (inbox, _) = Fake<IInboxService>.Create();
        var (audit, auditFake) = Fake<IAuditLogger>.Create();
        return (new ServerInboxLifecycleService(lifecycle, resolver, new TestIdentity("u1", "t1"), approvals, inbox, audit),
            lifecycleFake, auditFake);
    }

    [Fact]
    public async Task The_aggregate_carries_the_domain_status_level_and_gate()
    {
        var (service, _, _) = Build(new InboxGateDecision(RequiresApproval: true, CallerCanApprove: false));

        var ui = await service.GetAggregateAsync(Aggregate.AggregateKey);

        // The gate's RequiresApproval and CallerCanApprove come out as RequiresApproval and
        // ViewerCanApprove on the UI model.
        Assert.Equal((UiLocalStatus.Escalated, 2, true, false),
            (ui!.Status, ui.EscalationLevel, ui.RequiresApproval, ui.ViewerCanApprove));
    }

    [Fact]
    public async Task A_non_approver_cannot_resolve_and_an_approver_completes()
    {
        var (refused, lifecycle, audit) = Build(new InboxGateDecision(true, false));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => refused.ResolveAsync(Aggregate.AggregateKey, UiInboxResolution.Completed, "done"));
        // A refused resolve must leave the lifecycle untouched and write exactly one audit event,
        // an unauthorized access for the resolved operation.
        Assert.Empty(lifecycle.Calls);
        var logged = (AuditEvent)Assert.Single(audit.Calls).Args[0]!;
        Assert.Equal((AuditAction.UnauthorizedAccess, "resolved"), (logged.Action, logged.Operation));

        var (allowed, lifecycle2, _) = Build(new InboxGateDecision(true, true));
        await allowed.ResolveAsync(Aggregate.AggregateKey, UiInboxResolution.Rejected, "no");
        // The UI resolution is passed on as the domain InboxResolution, as the second argument of
        // the lifecycle call.
        Assert.Equal(InboxResolution.Rejected, Assert.Single(lifecycle2.Calls).Args[1]);
    }
}
