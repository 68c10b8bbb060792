/*
 * Tests ApprovalDecisionService against the in-memory request store MemApprovals and a Recorder
 * that acts as both the approval signal and the event bus. Each test seeds request "r1", calls
 * DecideAsync, and then checks the result code, the stored row, and what was signalled and
 * published. Requests without targets are decided by their raiser, and requests with targets by a
 * matching decider. Refusals leave the row, signals and events untouched, an overdue request
 * becomes Expired, and a failed publish does not undo a decision already saved.
 */
using Dispatch.IO;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Approval;
using ValraVan.SharedKernel.Approvals;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Application;

public class ApprovalDecisionServiceTests
{
    private readonly MemApprovals _store = new();
    /// <summary>
    /// One Recorder is registered as both IApprovalSignal and IEventBus, so signals and bus events
    /// are captured in the same object.
    /// </summary>
    private readonly Recorder _recorder = new();
    private readonly IApprovalDecisionService _service;

    public ApprovalDecisionServiceTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(PortFake.Of<IApprovalRequestStore>(_store));
        services.AddSingleton(PortFake.Of<IApprovalSignal>(_recorder));
        services.AddSingleton(PortFake.Of<IEventBus>(_recorder));
        services.AddSingleton<IApprovalDecisionService, ApprovalDecisionService>();
        _service = services.BuildServiceProvider().GetRequiredService<IApprovalDecisionService>();
    }

    /// <summary>
    /// By default this builds a pending request raised by alice in t1 that expires 10 minutes from
    /// now, with no targets. A negative expiresInMinutes makes the request overdue already.
    /// </summary>
    private static ApprovalRequest Row(string raiser = "alice", string tenant = "t1", ApprovalStatus status = ApprovalStatus.Pending,
        int expiresInMinutes = 10, bool selfApproval = false, params ApproverTarget[] targets) => new()
    {
        RequestId = "r1", UserId = raiser, TenantId = tenant, ChallengeId = "c1", Prompt = "Deploy?", Action = "deploy",
        CreatedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddMinutes(expiresInMinutes), Status = status,
        AllowSelfApproval = selfApproval, Targets = targets,
    };

    private static ApprovalDecider Decider(string user = "alice", string tenant = "t1") => new(user, tenant, ["reviewer"], ["ops"]);

    [Fact]
    public async Task The_raiser_decides_a_legacy_request_once_and_the_decision_is_signalled_and_published()
    {
        _store.Rows["r1"] = Row();

        var outcome = await _service.DecideAsync("r1", ApprovalStatus.Approved, Decider());

        // PriorStatus reports the status before the decision, Pending here, not the new Approved.
        Assert.Equal((ApprovalDecisionResult.Decided, ApprovalStatus.Pending), (outcome.Result, outcome.PriorStatus));
        Assert.Equal((ApprovalStatus.Approved, "alice"), (_store.Rows["r1"].Status, _store.Rows["r1"].DecidedBy));
        Assert.Equal(("r1", ApprovalStatus.Approved), Assert.Single(_recorder.Signals));
        // The published event carries the lowercase status name together with the decider, tenant
        // and action.
        Assert.Equal(new ApprovalDecided("r1", "approved", "alice", "t1", "deploy"), Assert.Single(_recorder.Events));
    }

    /// <summary>
    /// The cases in order: a decider from another tenant gets Forbidden. Bob is not the raiser of
    /// an untargeted request, so Forbidden. Alice holds role reviewer but is the raiser and
    /// self-approval is off, so NotOwner. Bob lacks role admin, so NotOwner. An already denied
    /// request is AlreadyResolved. A blank user id is BadRequest.
    /// </summary>
    public static TheoryData<ApprovalRequest, ApprovalDecider, ApprovalDecisionResult> Refusals => new()
    {
        { Row(tenant: "t2"), Decider(), ApprovalDecisionResult.Forbidden },
        { Row(), Decider("bob"), ApprovalDecisionResult.Forbidden },
        { Row(targets: new ApproverTarget(ApproverTargetType.Role, "reviewer")), Decider(), ApprovalDecisionResult.NotOwner },
        { Row(targets: new ApproverTarget(ApproverTargetType.Role, "admin")), Decider("bob"), ApprovalDecisionResult.NotOwner },
        { Row(status: ApprovalStatus.Denied), Decider(), ApprovalDecisionResult.AlreadyResolved },
        { Row(), Decider(user: " "), ApprovalDecisionResult.BadRequest },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Refused_decisions_leave_the_request_untouched(ApprovalRequest row, ApprovalDecider decider, ApprovalDecisionResult expected)
    {
        _store.Rows["r1"] = row;

        var outcome = await _service.DecideAsync("r1", ApprovalStatus.Approved, decider);

        Assert.Equal(expected, outcome.Result);
        // Because the store swaps in a `with` copy on every update, value equality with the seeded
        // row proves no update was made.
        Assert.Equal(row, _store.Rows["r1"]);
        Assert.Empty(_recorder.Signals);
        Assert.Empty(_recorder.Events);
    }

    [Fact]
    public async Task A_matching_target_decides_an_addressed_request_even_when_the_raiser_may_not()
    {
        _store.Rows["r1"] = Row(targets: new ApproverTarget(ApproverTargetType.Group, "ops"));

        // Bob is not the raiser, but his group ops matches the target, so he can deny the request.
        Assert.Equal(ApprovalDecisionResult.Decided, (await _service.DecideAsync("r1", ApprovalStatus.Denied, Decider("bob"))).Result);
        Assert.Equal(ApprovalStatus.Denied, _store.Rows["r1"].Status);
    }

    [Fact]
    public async Task An_overdue_request_expires_instead_of_being_decided()
    {
        _store.Rows["r1"] = Row(expiresInMinutes: -1);

        var outcome = await _service.DecideAsync("r1", ApprovalStatus.Approved, Decider());

        Assert.Equal(ApprovalDecisionResult.Expired, outcome.Result);
        // Expiring sets the status to Expired with no DecidedBy, and it still publishes an event
        // with status "expired".
        Assert.Equal((ApprovalStatus.Expired, (string?)null), (_store.Rows["r1"].Status, _store.Rows["r1"].DecidedBy));
        Assert.Equal("expired", Assert.Single(_recorder.Events).Status);
    }

    [Fact]
    public async Task A_failed_publish_keeps_the_decision_and_a_second_decider_finds_it_resolved()
    {
        _store.Rows["r1"] = Row(targets: new ApproverTarget(ApproverTargetType.Role, "reviewer"));
        // Only the generic bus publish throws; approval signals are still recorded.
        _recorder.FailPublish = true;

        var first = await _service.DecideAsync("r1", ApprovalStatus.Approved, Decider("bob"));
        var second = await _service.DecideAsync("r1", ApprovalStatus.Denied, Decider("carol"));

        Assert.Equal(ApprovalDecisionResult.Decided, first.Result);
        // The second decider sees the decision already claimed by bob, gets AlreadyResolved with
        // PriorStatus Approved, and the row keeps bob as DecidedBy.
        Assert.Equal((ApprovalDecisionResult.AlreadyResolved, ApprovalStatus.Approved), (second.Result, second.PriorStatus));
        Assert.Equal("bob", _store.Rows["r1"].DecidedBy);
    }

    public sealed class MemApprovals
    {
        public readonly Dictionary<string, ApprovalRequest> Rows = new();
        private readonly HashSet<string> _claimed = new();

        /// <summary>
        /// An unknown id returns null in spite of the non-nullable return type.
        /// </summary>
        public Task<ApprovalRequest> GetAsync(string id, CancellationToken ct) => Task.FromResult(Rows.GetValueOrDefault(id)!);
        /// <summary>
        /// HashSet.Add returns true only the first time for an id, so only one decision can claim a
        /// given request, and an unknown id can never be claimed.
        /// </summary>
        public Task<bool> TryClaimDecisionAsync(string id, CancellationToken ct) => Task.FromResult(Rows.ContainsKey(id) && _claimed.Add(id));

        public Task UpdateStatusAsync(string id, ApprovalStatus status, DateTime? at, string? by, CancellationToken ct)
        {
            // The row is replaced by a `with` copy, leaving the originally seeded instance
            // unchanged for comparison.
            Rows[id] = Rows[id] with { Status = status, ApprovedAt = at, DecidedBy = by };
            return Task.CompletedTask;
        }
    }

    /// <summary>Records approval signals and bus events.</summary>
    public sealed class Recorder
    {
        public readonly List<(string, ApprovalStatus)> Signals = [];
        public readonly List<ApprovalDecided> Events = [];
        public bool FailPublish;

        public Task PublishAsync(string requestId, ApprovalStatus status, CancellationToken ct)
        {
            Signals.Add((requestId, status));
            return Task.CompletedTask;
        }

        /// <summary>
        /// The message is cast to ApprovalDecided, so publishing any other type throws
        /// InvalidCastException. When FailPublish is set, the throw happens before anything is
        /// recorded.
        /// </summary>
        public Task PublishAsync<T>(T message, CancellationToken ct)
        {
            if (FailPublish) throw new InvalidOperationException("bus down");
            Events.Add((ApprovalDecided)(object)message!);
            return Task.CompletedTask;
        }
    }
}
