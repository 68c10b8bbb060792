/*
 * In-memory fakes, plus a rig that wires the real application handlers and event-sourced
 * repository over them. The driver answers from per-member id sets. FakeWorld doubles as candidate
 * source, predicate evaluator, approval authorizer and publisher. Handlers are built anew on each
 * property access but share the rig's Repo, registry, driver and world, so state carries across
 * calls within one test.
 */
using Dispatch;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Tests.CollectiveOps;

/// <summary>Event store holding live events per aggregate, with the expected-version check.</summary>
internal sealed class MemoryEventStore : IEventStore
{
    /// <summary>
    /// One list per aggregate id; the list's count serves as the stream version.
    /// </summary>
    private readonly Dictionary<string, List<IDomainEvent>> _streams = new();

    public Task AppendAsync(IDomainEvent e, long expectedVersion, CancellationToken ct = default) => AppendBatchAsync([e], expectedVersion, ct);

    public Task AppendBatchAsync(IEnumerable<IDomainEvent> events, long expectedVersion, CancellationToken ct = default)
    {
        // Events are grouped by aggregate, and each group's stream must hold exactly
        // expectedVersion events or ConcurrencyException is thrown before that group is added;
        // e.g. a stream of 3 events accepts a batch only with expectedVersion 3.
        foreach (var g in events.GroupBy(e => e.AggregateId))
        {
            // A missing stream is created empty, so the first append must pass expectedVersion 0.
            var s = _streams.TryGetValue(g.Key, out var l) ? l : _streams[g.Key] = [];
            if (s.Count != expectedVersion) throw new ConcurrencyException("stream", g.Key, expectedVersion, s.Count);
            s.AddRange(g);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wraps each stored event in a new envelope list; an unknown id yields an empty sequence.
    /// </summary>
    public Task<IEnumerable<EventEnvelope>> GetEventsAsync(string id, CancellationToken ct = default) =>
        Task.FromResult<IEnumerable<EventEnvelope>>(_streams.TryGetValue(id, out var s)
            ? s.Select(e => new EventEnvelope { Event = e, AggregateId = id, EventType = e.EventType }).ToList() : []);

    /// <summary>
    /// Ranged, by-type and all-events reads throw, so any handler path that relies on them fails
    /// the test.
    /// </summary>
    public Task<IEnumerable<EventEnvelope>> GetEventsAsync(string id, long from, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IEnumerable<EventEnvelope>> GetEventsAsync(string id, long from, long to, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IEnumerable<EventEnvelope>> GetEventsByTypeAsync(string t, DateTime? from = null, DateTime? until = null, CancellationToken ct = default) => throw new NotSupportedException();
    public IAsyncEnumerable<EventEnvelope> GetAllEventsAsync(DateTime? from = null, DateTime? until = null, int batchSize = 100, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// The version is the event count, and 0 for an unknown id.
    /// </summary>
    public Task<long> GetAggregateVersionAsync(string id, CancellationToken ct = default) => Task.FromResult((long)(_streams.TryGetValue(id, out var s) ? s.Count : 0));
    public Task<bool> AggregateExistsAsync(string id, CancellationToken ct = default) => Task.FromResult(_streams.ContainsKey(id));
}

/// <summary>Driver whose answers are set per member id; counts ApplyAsync calls.</summary>
internal sealed class FakeDriver : ICollectiveActionDriver
{
    /// <summary>
    /// Resolvable and Otp answer the launch checks; the sets below are keyed by member EntityId.
    /// </summary>
    public bool Resolvable = true;
    public OtpDisposition Otp = OtpDisposition.NotGated;
    public HashSet<string> AtTarget = [], Failing = [], Ineligible = [];
    public List<string> Applied = [];

    /// <summary>
    /// Accepts every action; the rig registers this as its only driver.
    /// </summary>
    public bool CanDrive(ActionRef action) => true;
    public Task<bool> IsResolvableAsync(ActionRef action, CancellationToken ct = default) => Task.FromResult(Resolvable);
    public Task<OtpDisposition> EvaluateConsentAsync(ActionRef action, OperationScope scope, CancellationToken ct = default) => Task.FromResult(Otp);
    public Task<bool> IsAtTargetAsync(MemberRef m, ActionRef action, CancellationToken ct = default) => Task.FromResult(AtTarget.Contains(m.EntityId));
    public Task<bool> IsEligibleAsync(MemberRef m, ActionRef action, CancellationToken ct = default) => Task.FromResult(!Ineligible.Contains(m.EntityId));

    /// <summary>
    /// Records every call, failing ones included, so Applied lists attempts in call order.
    /// </summary>
    public Task<MemberActionResult> ApplyAsync(MemberRef m, ActionRef action, IReadOnlyDictionary<string, object?> formInput, CancellationToken ct = default)
    {
        Applied.Add(m.EntityId);
        return Task.FromResult(Failing.Contains(m.EntityId)
            ? new MemberActionResult(MemberActionOutcomeKind.Failed, "boom")
            : new MemberActionResult(MemberActionOutcomeKind.Applied));
    }
}

/// <summary>Candidates are members whose facts are set per id; a predicate names a boolean fact.</summary>
internal sealed class FakeWorld : ICollectiveOpCandidateSource, IPredicateEvaluator, ICollectiveOpApprovalAuthorizer, IPublisher
{
    /// <summary>
    /// Each key is an entity id, and its dictionary holds that candidate's facts.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> Facts = [];
    public bool Allow = true;
    public List<object> Published = [];

    /// <summary>
    /// Every fact entry becomes a candidate in the requested tenant; no filtering happens here.
    /// </summary>
    public Task<IReadOnlyList<CollectiveOpCandidate>> GetCandidatesAsync(ActionRef action, string tenantId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<CollectiveOpCandidate>>(Facts.Select(kv =>
            new CollectiveOpCandidate(new MemberRef("crm", "Deal", kv.Key, tenantId), null, kv.Value)).ToList());

    /// <summary>
    /// The predicate names a fact, and it holds only when that fact is the boolean true; a missing
    /// or non-boolean fact reads false.
    /// </summary>
    public bool Evaluate(string predicate, IReadOnlyDictionary<string, object?> facts) => facts.TryGetValue(predicate, out var v) && v is true;
    public Task<bool> CanApproveAsync(OperationScope actor, CollectiveOperation op, CancellationToken ct = default) => Task.FromResult(Allow);
    /// <summary>
    /// Messages are captured for assertions instead of being delivered.
    /// </summary>
    public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class { Published.Add(message); return Task.CompletedTask; }
    public ValueTask Fire<TMessage>(TMessage message) where TMessage : class => throw new NotSupportedException();
}

/// <summary>The application layer wired over the fakes.</summary>
internal sealed class CollectiveOpsRig
{
    public readonly FakeDriver Driver = new();
    public readonly FakeWorld World = new();
    public readonly ICollectiveOpRepository Repo;
    /// <summary>
    /// Tenant t1 is the tenant every launch uses, so other tenant ids fail tenant checks.
    /// </summary>
    public readonly OperationScope Scope = new("alice", "t1");
    private readonly CollectiveActionDriverRegistry _registry;

    public CollectiveOpsRig(ICollectiveOpReadStore? readStore = null)
    {
        // readStore is null for pure in-memory tests and a Postgres store for the projection
        // tests.
        Repo = new EventSourcedCollectiveOpRepository(new MemoryEventStore(), readStore, NullLogger<EventSourcedCollectiveOpRepository>.Instance);
        _registry = new CollectiveActionDriverRegistry([Driver]);
    }

    public CollectiveOpLaunchHandler Launch => new(_registry, World, World, Repo);
    public CollectiveOpApproveHandler Approve => new(Repo, _registry, World, World, World);
    public CollectiveOpAsyncApproveHandler AsyncApprove => new(Repo, _registry, World, World);
    public CollectiveOpStatusHandler Status => new(Repo, World, World);
    public CollectiveOpCloseHandler Close => new(Repo);

    /// <summary>
    /// The worker's first two constructor arguments are null because only FoldMemberAsync is used,
    /// and it receives its dependencies explicitly.
    /// </summary>
    public Task FoldAsync(CollectiveOpMemberWork work) =>
        new CollectiveOpMemberWorker(null!, null!, NullLogger<CollectiveOpMemberWorker>.Instance)
            .FoldMemberAsync(work, Repo, _registry, World, World);

    /// <summary>Launches over candidates a, b (both "active") with the given goal and policy.</summary>
    public async Task<string> LaunchAsync(Goal goal, BatchPolicy policy = BatchPolicy.SkipFailed)
    {
        // Replaces any earlier facts for a and b with active ones, so both are elected.
        World.Facts["a"] = new() { ["active"] = true };
        World.Facts["b"] = new() { ["active"] = true };
        var r = await Launch.LaunchAsync(new LaunchCmd(new CatalogActionRef("close"), goal, "active", Policy: policy), Scope);
        // On failure the launch error becomes the assertion message.
        Assert.True(r.IsSuccess, r.Error);
        return r.Value!.OperationId;
    }
}
