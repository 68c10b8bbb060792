/*
 * Exercises the automation layer on top of WorkflowHarness. It covers rules fired by inbox
 * lifecycle events from the bus, schedule rules, resuming a suspended case when an approval
 * decision arrives, and the sweeper that resumes cases by itself. Services wires an in-memory rule
 * store, a recording starter, and the harness engine and suspension store into the dispatcher
 * registration. The resume tests build on SuspendedAsync, which leaves a case parked on its ask
 * effect. RecordingStarter keeps only newly created cases, so its count reflects real starts.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Tests.Workflow.Application;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using ValraVan.Workflow.Automation;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Workflow.Automation;

public class AutomationTests
{
    /// <summary>
    /// Built directly rather than through Def. Open is the start node, with a single arc to the
    /// terminal Triaged.
    /// </summary>
    private static readonly WorkflowDefinition Triage = new("triage", 1, [], [], [Node("Open"), Node("Triaged", true)],
        [Arc("triage", "Open", "Triaged")], "Open");

    /// <summary>
    /// Every rule is enabled and starts triage. The advance flag becomes the last
    /// StartWorkflowAction argument; with it the gh case ends on Triaged, and without it the
    /// platform case stays on Open.
    /// </summary>
    private static AutomationRule Rule(string id, string tenant, string kind, string? filter, bool advance = false) =>
        new(id, tenant, true, new AutomationTrigger(kind, filter!),
            [new StartWorkflowAction("triage", new Dictionary<string, string>(), new Dictionary<string, string>(), advance)]);

    /// <summary>
    /// The aggregate key GH-7 and the Reason property reappear in the started case's start input as
    /// aggregateKey and properties.Reason. The event is scoped to tenant t1.
    /// </summary>
    private static InboxLifecycleEvent Inbox(string source, InboxLifecycleAction action) =>
        new("GH-7", source, action, InboxLifecycleOrigin.User, 3, DateTime.UtcNow,
            ScopeContext.FromAuthenticated("u1", "t1"), new Dictionary<string, string> { ["Reason"] = "dup" });

    /// <summary>
    /// The harness's own engine and suspension store are registered, so dispatched starts and
    /// resumes land in the store the test reads from.
    /// </summary>
    private static ServiceProvider Services(WorkflowHarness h, RecordingStarter starter, params AutomationRule[] rules) =>
        new ServiceCollection().AddLogging()
            .AddSingleton<IAutomationRuleStore>(new MemoryRuleStore(rules))
            .AddSingleton<IWorkflowStarter>(starter)
            .AddSingleton(h.Engine)
            .AddSingleton<ISuspensionStore>(h.Suspensions)
            .AddAutomationRuleDispatcher()
            .BuildServiceProvider();

    /// <summary>
    /// A github ack matches only the t1 rule, which has advance set, so the case ends on Triaged. A
    /// jira resolve matches only the platform rule and stays on Open. A jira ack matches neither.
    /// The schedule rule has a different kind, so the rule store never returns it for a lifecycle
    /// event.
    /// </summary>
    [Theory]
    [InlineData("github", InboxLifecycleAction.Ack, "gh", "Triaged")]
    [InlineData("jira", InboxLifecycleAction.Resolve, "platform", "Open")]
    [InlineData("jira", InboxLifecycleAction.Ack, null, null)]
    public async Task A_lifecycle_event_starts_a_case_for_each_matching_rule(string source, InboxLifecycleAction action, string? rule, string? node)
    {
        await using var h = new WorkflowHarness();
        // Triage is stored under both the tenant and the platform scope, so each rule finds it in
        // its own scope. The DefinitionScope assertion checks which one was used.
        await h.Definitions.AppendVersionAsync("t1", Triage);
        await h.Definitions.AppendVersionAsync(WorkflowScope.Platform, Triage);
        var starter = new RecordingStarter(h.Starter);
        await using var sp = Services(h, starter,
            Rule("gh", "t1", AutomationRuleDispatcher.InboxLifecycleKind, "source == \"github\"", advance: true),
            Rule("platform", WorkflowScope.Platform, AutomationRuleDispatcher.InboxLifecycleKind, "action == \"resolve\""),
            Rule("sched", "t1", AutomationRuleDispatcher.ScheduleKind, "60"));
        var subscriber = new AutomationRuleBusSubscriber(null!, sp.GetRequiredService<IServiceScopeFactory>(),
            NullLogger<AutomationRuleBusSubscriber>.Instance);

        await subscriber.HandleAsync(Inbox(source, action), CancellationToken.None);

        // The two inbox rules never match the same event here, so at most one case starts.
        Assert.Equal(rule is null ? 0 : 1, starter.Started.Count);
        if (rule is null) return;
        var started = await h.LoadAsync(starter.Started[0].WorkflowId);
        // A platform rule starts its case from the platform's definition, even though the event
        // belongs to t1.
        Assert.Equal(rule == "gh" ? "t1" : WorkflowScope.Platform, started.DefinitionScope);
        Assert.Equal(node, Assert.Single(started.Marking).Node);
        Assert.Equal(("GH-7", "dup"), (started.StartInput["aggregateKey"], started.StartInput["properties.Reason"]));
    }

    [Fact]
    public async Task A_schedule_rule_starts_once_per_interval()
    {
        await using var h = new WorkflowHarness();
        await h.Definitions.AppendVersionAsync("t1", Triage);
        var starter = new RecordingStarter(h.Starter);
        await using var sp = Services(h, starter,
            Rule("hourly", "t1", AutomationRuleDispatcher.ScheduleKind, "interval:3600"),
            Rule("never", "t1", AutomationRuleDispatcher.ScheduleKind, "soon"));
        var dispatcher = sp.CreateScope().ServiceProvider.GetRequiredService<AutomationRuleDispatcher>();
        // t0 sits on a whole hour.
        var t0 = DateTimeOffset.FromUnixTimeSeconds(7200);

        // The first call fires the hourly rule. Fifty-nine minutes later, less than an interval
        // has passed and nothing starts. Exactly one hour after t0 it fires again. The expected
        // counts assume the rule with the soon filter contributes nothing.
        var counts = new[]
        {
            await dispatcher.DispatchScheduleAsync("t1", t0),
            await dispatcher.DispatchScheduleAsync("t1", t0.AddMinutes(59)),
            await dispatcher.DispatchScheduleAsync("t1", t0.AddHours(1)),
        };

        Assert.Equal([1, 0, 1], counts);
    }

    /// <summary>
    /// Approved resumes and then runs notify after ask. Rejected and TimedOut resume without
    /// notify, recorded as Denied and Expired. The case completes in all three.
    /// </summary>
    [Theory]
    [InlineData(ApprovalStatus.Approved, ResumeDecision.Approved, new[] { "ask", "notify" })]
    [InlineData(ApprovalStatus.Rejected, ResumeDecision.Denied, new[] { "ask" })]
    [InlineData(ApprovalStatus.TimedOut, ResumeDecision.Expired, new[] { "ask" })]
    public async Task An_approval_decision_on_the_bus_resumes_the_suspended_case(ApprovalStatus status, ResumeDecision decision, string[] calls)
    {
        // The harness is returned so the test can dispose it; the discard drops the unused
        // definition.
        var (h, _, id) = await SuspendedAsync();
        await using var _ = h;
        await using var sp = Services(h, new RecordingStarter(h.Starter));
        var subscriber = new WorkflowResumeBusSubscriber(null!, sp.GetRequiredService<IServiceScopeFactory>(),
            NullLogger<WorkflowResumeBusSubscriber>.Instance);

        // The status travels as the approval service publishes it.
        await subscriber.HandleAsync(new ApprovalDecided("req-1", status.ToString().ToLowerInvariant(), "u2", "t1"), sp, CancellationToken.None);

        var resumed = await h.LoadAsync(id);
        Assert.Equal(calls, h.Invoker.Calls);
        Assert.True(resumed.Completed);
        // The resume outcome is stored against the id of the single token left in the marking.
        Assert.Equal(decision, resumed.ResumeOutcomeFor(resumed.Marking.Single().Id)?.Decision);
    }

    /// <summary>
    /// An approved request is resumed by the sweeper as is. A pending one is resumed only when the
    /// registered TimeProvider reports an hour ahead; otherwise nothing resumes, the case stays
    /// incomplete and only ask has run.
    /// </summary>
    [Theory]
    [InlineData(ApprovalStatus.Approved, false, 1, new[] { "ask", "notify" })]
    [InlineData(ApprovalStatus.Pending, true, 1, new[] { "ask" })]
    [InlineData(ApprovalStatus.Pending, false, 0, new[] { "ask" })]
    public async Task The_sweeper_resumes_resolved_approvals_and_expired_timers(ApprovalStatus status, bool late, int resumed, string[] calls)
    {
        var (h, _, id) = await SuspendedAsync();
        await using var _ = h;
        var services = new ServiceCollection()
            .AddSingleton<ISuspensionStore>(h.Suspensions)
            .AddSingleton(h.Engine)
            .AddSingleton<IApprovalRequestStore>(new OneApproval(status));
        // The shifted clock is registered only for the late case.
        if (late) services.AddSingleton<TimeProvider>(new HourLater());
        await using var sp = services.BuildServiceProvider();
        var sweeper = new SuspendedWorkflowSweeper(sp.GetRequiredService<IServiceScopeFactory>(),
            NullLogger<SuspendedWorkflowSweeper>.Instance);

        // SweepOnceAsync returns how many suspended cases it resumed.
        Assert.Equal(resumed, await sweeper.SweepOnceAsync(sp, CancellationToken.None));
        Assert.Equal(calls, h.Invoker.Calls);
        Assert.Equal(resumed == 1, (await h.LoadAsync(id)).Completed);
    }

    private static async Task<(WorkflowHarness, WorkflowDefinition, string)> SuspendedAsync()
    {
        // ask suspends and notify follows it, so notify runs only once the case resumes with an
        // approving decision.
        var def = Def("approval", [Node("Draft"), Node("Done", true)],
            [Arc("approve", "Draft", "Done", effects: [Op("ask", "ask", suspend: true), Op("notify", "notify")])]);
        var h = new WorkflowHarness();
        // ask is added to the invoker's Waiting set, and the assertion below expects the advance
        // to suspend there.
        h.Invoker.Waiting.Add("ask");
        var id = await h.StartAsync(def);
        Assert.True((await h.AdvanceAsync(id, def, "approve")).IsSuspended);
        return (h, def, id);
    }

    private sealed class HourLater : TimeProvider
    {
        /// <summary>
        /// Reports an hour past the real clock.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow().AddHours(1);
    }

    private sealed class RecordingStarter(IWorkflowStarter inner) : IWorkflowStarter
    {
        public List<WorkflowStartResult> Started { get; } = [];

        public async Task<WorkflowStartResult> StartCaseAsync(WorkflowStartRequest request, CancellationToken ct = default)
        {
            var result = await inner.StartCaseAsync(request, ct);
            // Results the inner starter reports as already existing are skipped, so Started lists
            // only cases created by this call.
            if (!result.AlreadyExisted) Started.Add(result);
            return result;
        }
    }

    private sealed class MemoryRuleStore(IReadOnlyList<AutomationRule> rules) : IAutomationRuleStore
    {
        /// <summary>
        /// Returns enabled rules of one trigger kind whose tenant is in the given list.
        /// </summary>
        public Task<IReadOnlyList<AutomationRule>> GetEnabledByKindAsync(IReadOnlyList<string> tenantIds, string kind, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AutomationRule>>(rules.Where(r => r.Enabled && r.Trigger.Kind == kind && tenantIds.Contains(r.TenantId)).ToList());
        public Task<IReadOnlyList<AutomationRule>> ListAsync(string tenantId, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<AutomationRule>>(rules.Where(r => r.TenantId == tenantId).ToList());
        /// <summary>
        /// First throws when no rule matches the tenant and id.
        /// </summary>
        public Task<AutomationRule> GetAsync(string tenantId, string id, CancellationToken ct = default) =>
            Task.FromResult(rules.First(r => r.TenantId == tenantId && r.Id == id));
        /// <summary>
        /// Writes throw; these tests only read rules.
        /// </summary>
        public Task UpsertAsync(AutomationRule rule, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> DeleteAsync(string tenantId, string id, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class OneApproval(ApprovalStatus status) : IApprovalRequestStore
    {
        /// <summary>
        /// Every request id yields an approval with the fixed status, created now and expiring an
        /// hour later.
        /// </summary>
        public Task<ApprovalRequest> GetAsync(string requestId, CancellationToken ct = default) => Task.FromResult(new ApprovalRequest
        {
            RequestId = requestId, UserId = "u1", TenantId = "t1", ChallengeId = "c1", Prompt = "ok?", Action = "POST",
            CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddHours(1), Status = status,
        });
        public Task SaveAsync(ApprovalRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<string>> GetActiveForUserAsync(string userId, string tenantId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpdateStatusAsync(string requestId, ApprovalStatus status, DateTime? approvedAt = null, string decidedBy = null!, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> TryClaimDecisionAsync(string requestId, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
