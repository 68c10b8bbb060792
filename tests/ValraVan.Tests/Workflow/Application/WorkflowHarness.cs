/*
 * Builds the workflow application in memory so tests drive it end to end. StartAsync stores a
 * definition and has WorkflowStarter open a case. AdvanceAsync has WorkflowEngine fire a
 * transition, with effects going through WorkflowEffectExecutor to RecordingInvoker and
 * StatusAdapters. CrmActions decides which action ids resolve. Cases are written as JSON events to
 * one shared JsonEventStore and reread through fresh repositories. Tests set Invoker.Failing or
 * Invoker.Waiting before advancing and read Calls, Written and Suspensions afterwards.
 */
using System.Text.Json;
using Dispatch.IO.Saga;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Entities.Abstractions;
using ValraVan.Predicates;
using ValraVan.Saga;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Application;

namespace ValraVan.Tests.Workflow.Application;

/// <summary>
/// The workflow application wired as the host wires it: event-sourced cases over an event store that
/// keeps JSON, the interpreted saga runner, the effect executor, the predicate core and stores that
/// serialise definitions and suspensions the way the Postgres stores do.
/// </summary>
internal sealed class WorkflowHarness : IAsyncDisposable
{
    /// <summary>
    /// The entity every advance targets. Its "orders" adapter key matches StatusAdapters, so state
    /// changes land in Written. Entity and scope both use tenant "t1", as StartAsync does.
    /// </summary>
    public static readonly EntityRef Entity = new("orders", "Order", "42", "t1");
    public static readonly WorkflowOperationScope Scope = new("t1", "u1");

    /// <summary>
    /// Owns the container that supplies the interpreted saga runner and logging. DisposeAsync
    /// releases it.
    /// </summary>
    private readonly ServiceProvider _sp;
    public MemoryDefinitionStore Definitions { get; } = new();
    public JsonEventStore Events { get; } = new();
    public RecordingInvoker Invoker { get; } = new();
    public StatusAdapters Adapters { get; } = new();
    public MemorySuspensionStore Suspensions { get; } = new();
    public WorkflowEngine Engine { get; }
    public WorkflowStarter Starter { get; }

    /// <summary>
    /// The invoker and adapter instances registered here are the same objects tests inspect, so
    /// calls made through the container are visible on them.
    /// </summary>
    public WorkflowHarness()
    {
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IWorkflowOperationInvoker>(Invoker)
            .AddSingleton<IEntityStatusAdapterRegistry>(Adapters);
        services.AddInterpretedSaga();
        _sp = services.BuildServiceProvider();
        var resolver = new CrmActions();
        // One resolver is shared by the executor and the engine, so both classify each action id
        // the same way. The saga runner comes from AddInterpretedSaga.
        Engine = new WorkflowEngine(Cases(), new WorkflowEffectExecutor(Invoker, Adapters, resolver), resolver,
            _sp.GetRequiredService<ISagaStepRunner<InterpretedSagaState, SagaExecutionContext>>(),
            new NRecoPredicateCore(), suspensions: Suspensions);
        // The starter gets its own repository but the same event store as the engine, so cases it
        // opens are what the engine loads.
        Starter = new WorkflowStarter(Definitions, Cases(), Engine);
    }

    /// <summary>A fresh repository, so every load replays the stored JSON.</summary>
    public EventSourcedWorkflowInstanceRepository Cases() => new(Events);

    /// <summary>
    /// Appends the definition as a new tenant version each call, so starting twice with one key
    /// stores versions 1 and 2. Returns the new case id.
    /// </summary>
    public async Task<string> StartAsync(WorkflowDefinition def)
    {
        await Definitions.AppendVersionAsync("t1", def);
        return (await Starter.StartCaseAsync(new WorkflowStartRequest("t1", def.Key, null,
            new Dictionary<string, string>(), new Dictionary<string, string>()))).WorkflowId;
    }

    /// <summary>
    /// amount defaults to 1 and is passed under "amount", the variable Def declares, so guards on
    /// it can be evaluated.
    /// </summary>
    public Task<WorkflowAdvanceResult> AdvanceAsync(string caseId, WorkflowDefinition def, string transition, object? amount = null) =>
        Engine.AdvanceAsync(caseId, def, transition, Entity, null, Scope,
            new Dictionary<string, object?> { ["amount"] = amount ?? 1 });

    /// <summary>
    /// Loads through a new repository so state is rebuilt from the stored JSON. The result is
    /// assumed non-null, so a missing case fails later.
    /// </summary>
    public async Task<WorkflowInstance> LoadAsync(string caseId) => (await Cases().LoadAsync(caseId))!;

    public ValueTask DisposeAsync() => _sp.DisposeAsync();

    // ---- definition building -----------------------------------------------------------

    public static WorkflowNode Node(string id, bool terminal = false) => new(id, id, [], terminal);

    /// <summary>
    /// A non-terminal, unlabelled gateway node. The arguments reach WorkflowGateway in the order
    /// type, join, threshold, cancel, pair, which differs from this method's parameter order.
    /// </summary>
    public static WorkflowNode Gateway(string id, GatewayType type, string? pair = null, JoinPolicy? join = null,
        CancelPolicy? cancel = null, int? threshold = null) =>
        new(id, null, [], false, NodeKind.Gateway, new WorkflowGateway(type, join, threshold, cancel, pair));

    /// <summary>
    /// The id doubles as the transition name. onFailure names the node a failed effect routes to,
    /// and effects run in the order listed.
    /// </summary>
    public static WorkflowTransition Arc(string id, string from, string to, string? guard = null, string? onFailure = null,
        params WorkflowEffect[] effects) => new(id, id, from, to, guard, effects, onFailure);

    /// <summary>
    /// Every op targets plugin "crm" with action id "crm:" plus the operation, so CrmActions
    /// resolves it unless the operation is "ghost". Suspending ops wait up to 30 minutes; others
    /// have no timeout.
    /// </summary>
    public static WorkflowEffect Op(string id, string operation, string? compensation = null, bool suspend = false) =>
        new(id, WorkflowEffectKind.PluginOp, "crm", operation, new Dictionary<string, string>(), compensation,
            ActionId: "crm:" + operation, SuspendUntilSignal: suspend, SuspendTimeout: suspend ? TimeSpan.FromMinutes(30) : null);

    /// <summary>
    /// Version 1, one numeric "amount" variable, and the first node as the initial node, so nodes
    /// must be non-empty.
    /// </summary>
    public static WorkflowDefinition Def(string key, IReadOnlyList<WorkflowNode> nodes, IReadOnlyList<WorkflowTransition> arcs) =>
        new(key, 1, [], [new WorkflowVar("amount", "number")], nodes, arcs, nodes[0].Id);
}

/// <summary>Resolves every <c>crm:*</c> action as a plugin op; anything else is an orphan.</summary>
internal sealed class CrmActions : IEffectActionResolver
{
    /// <summary>
    /// The prefix check is ordinal, so "CRM:x" is an orphan, and "crm:ghost" is singled out as an
    /// orphan despite its prefix.
    /// </summary>
    public EffectResolution Resolve(string actionId) =>
        actionId.StartsWith("crm:", StringComparison.Ordinal) && actionId != "crm:ghost"
            ? EffectResolution.Resolved(EffectDispatch.PluginOp)
            : EffectResolution.Orphan;
}

/// <summary>Records plugin calls; fails the operations in <see cref="Failing"/>, and answers a
/// <c>requestId</c> for the operations in <see cref="Waiting"/>.</summary>
internal sealed class RecordingInvoker : IWorkflowOperationInvoker
{
    /// <summary>
    /// Operation names in call order, compensations included, for comparison with expected
    /// sequences.
    /// </summary>
    public List<string> Calls { get; } = [];
    public HashSet<string> Failing { get; } = [];
    public HashSet<string> Waiting { get; } = [];

    public Task<WorkflowOperationResult> InvokeAsync(string pluginKey, string operationName, JsonDocument parameters,
        WorkflowOperationScope scope, string correlationId, CancellationToken ct)
    {
        Calls.Add(operationName);
        // Failing is checked first, so an operation in both sets fails. A waiting operation
        // succeeds with a payload carrying requestId "req-1".
        return Task.FromResult(
            Failing.Contains(operationName) ? WorkflowOperationResult.Failed("crm.down", "CRM is down")
            : Waiting.Contains(operationName) ? new WorkflowOperationResult(true, ResultPayload: JsonDocument.Parse("""{"requestId":"req-1"}"""))
            : WorkflowOperationResult.Ok());
    }
}

/// <summary>One status adapter for the <c>orders</c> key, recording the statuses written.</summary>
internal sealed class StatusAdapters : IEntityStatusAdapterRegistry, IEntityStatusAdapter
{
    /// <summary>
    /// Statuses written, oldest first. ReadStateAsync reports the last one, or an empty string
    /// before any write.
    /// </summary>
    public List<string> Written { get; } = [];
    public string AdapterKey => "orders";
    public IReadOnlyList<string> StateVocabulary => [];
    public DriftPolicy DriftPolicy => DriftPolicy.Reconcile;
    /// <summary>
    /// Acts as its own registry and answers only for "orders". Any other key gets null.
    /// </summary>
    public IEntityStatusAdapter? Get(string adapterKey) => adapterKey == AdapterKey ? this : null;
    public Task<string> ReadStateAsync(EntityRef entity, CancellationToken ct = default) => Task.FromResult(Written.LastOrDefault() ?? "");
    public Task ApplyStateChangeAsync(EntityRef entity, string targetStateId, CancellationToken ct = default)
    {
        Written.Add(targetStateId);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Field writes are accepted and not recorded.
    /// </summary>
    public Task SetFieldAsync(EntityRef entity, string field, string value, CancellationToken ct = default) => Task.CompletedTask;
}

/// <summary>Event store that keeps each event as JSON, serialised as the EF Core store does.</summary>
internal sealed class JsonEventStore : IEventStore
{
    /// <summary>
    /// One list of envelopes per aggregate id, in append order.
    /// </summary>
    private readonly Dictionary<string, List<EventEnvelope>> _streams = new();

    public Task AppendAsync(IDomainEvent e, long expectedVersion, CancellationToken ct = default) => AppendBatchAsync([e], expectedVersion, ct);

    public Task AppendBatchAsync(IEnumerable<IDomainEvent> events, long expectedVersion, CancellationToken ct = default)
    {
        var list = events.ToList();
        // The aggregate id is taken from the first event, so a batch needs at least one event and
        // all its events go to that stream.
        var id = list[0].AggregateId;
        // A stream is created on its first append, so a new aggregate expects version 0.
        var s = _streams.TryGetValue(id, out var l) ? l : _streams[id] = [];
        // Optimistic concurrency: the caller's expected version must equal the stored event count.
        // A stream holding 3 events accepts only expectedVersion 3.
        if (s.Count != expectedVersion) throw new ConcurrencyException("workflow", id, expectedVersion, s.Count);
        // Each event is serialised by its runtime type so all its properties reach the JSON.
        // Replay must then go through real deserialisation, as with the EF Core store.
        s.AddRange(list.Select(e => new EventEnvelope
        {
            AggregateId = id, EventType = e.EventType, AggregateVersion = s.Count + 1,
            EventData = JsonSerializer.Serialize(e, e.GetType()),
        }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns a copy of the stream, so later appends do not change a list already handed out.
    /// Unknown ids give an empty sequence.
    /// </summary>
    public Task<IEnumerable<EventEnvelope>> GetEventsAsync(string id, CancellationToken ct = default) =>
        Task.FromResult<IEnumerable<EventEnvelope>>(_streams.TryGetValue(id, out var s) ? s.ToList() : []);

    /// <summary>
    /// Ranged and global reads throw, so any code path that reaches them fails the test loudly.
    /// </summary>
    public Task<IEnumerable<EventEnvelope>> GetEventsAsync(string id, long from, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IEnumerable<EventEnvelope>> GetEventsAsync(string id, long from, long to, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IEnumerable<EventEnvelope>> GetEventsByTypeAsync(string t, DateTime? from = null, DateTime? until = null, CancellationToken ct = default) =>
        Task.FromResult<IEnumerable<EventEnvelope>>(_streams.Values.SelectMany(s => s).Where(e => e.EventType == t).ToList());
    public IAsyncEnumerable<EventEnvelope> GetAllEventsAsync(DateTime? from = null, DateTime? until = null, int batchSize = 100, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// The version is the event count, 0 for an unknown aggregate.
    /// </summary>
    public Task<long> GetAggregateVersionAsync(string id, CancellationToken ct = default) => Task.FromResult((long)(_streams.TryGetValue(id, out var s) ? s.Count : 0));
    public Task<bool> AggregateExistsAsync(string id, CancellationToken ct = default) => Task.FromResult(_streams.ContainsKey(id));
}

/// <summary>Definition store keeping JSON rows, latest-non-retired as the Postgres store reads them.</summary>
internal sealed class MemoryDefinitionStore : IWorkflowDefinitionStore
{
    /// <summary>
    /// Rows in insertion order. The key is not stored apart from the JSON and is recovered by
    /// deserialising it.
    /// </summary>
    private readonly List<(string Tenant, int Version, bool Retired, string Json)> _rows = [];

    public Task<int> AppendVersionAsync(string tenantId, WorkflowDefinition definition, bool retired = false, CancellationToken ct = default)
    {
        // The count includes retired rows for the same tenant and key. A first publish gets 1 and
        // a retire after it gets 2.
        var version = _rows.Count(r => r.Tenant == tenantId && Key(r.Json) == definition.Key) + 1;
        _rows.Add((tenantId, version, retired, JsonSerializer.Serialize(definition, WorkflowSerialization.Options)));
        return Task.FromResult(version);
    }

    /// <summary>
    /// Null when the key has no visible version for the tenant.
    /// </summary>
    public Task<WorkflowDefinitionVersion> GetLatestAsync(string tenantId, string key, CancellationToken ct = default) =>
        Task.FromResult(Latest(tenantId).FirstOrDefault(v => v.Definition.Key == key)!);

    public Task<IReadOnlyList<WorkflowDefinitionVersion>> GetActiveAsync(string tenantId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<WorkflowDefinitionVersion>>(Latest(tenantId).ToList());

    /// <summary>
    /// Retired rows count here, so a key whose latest version is retired still has a version.
    /// </summary>
    public Task<bool> AnyVersionAsync(string tenantId, string key, CancellationToken ct = default) =>
        Task.FromResult(_rows.Any(r => r.Tenant == tenantId && Key(r.Json) == key));

    /// <summary>
    /// Per key, only the highest version matters. If that row is retired the key disappears rather
    /// than falling back, so version 1 live plus version 2 retired shows nothing.
    /// </summary>
    private IEnumerable<WorkflowDefinitionVersion> Latest(string tenantId) =>
        _rows.Where(r => r.Tenant == tenantId).GroupBy(r => Key(r.Json)).Select(g => g.MaxBy(r => r.Version))
            .Where(r => !r.Retired)
            .Select(r => new WorkflowDefinitionVersion(Read(r.Json), r.Version, r.Retired, DateTime.UnixEpoch));

    private static WorkflowDefinition Read(string json) => JsonSerializer.Deserialize<WorkflowDefinition>(json, WorkflowSerialization.Options)!;
    private static string Key(string json) => Read(json).Key;
}

/// <summary>Suspension store keeping the resume envelope as JSON, as the Postgres store does.</summary>
internal sealed class MemorySuspensionStore : ISuspensionStore
{
    /// <summary>
    /// Keyed by request id. The envelope is kept as JSON beside the record so every read
    /// deserialises a fresh envelope.
    /// </summary>
    private readonly Dictionary<string, (SuspensionRecord Record, string Envelope)> _rows = new();

    public Task SaveAsync(SuspensionRecord record, CancellationToken ct = default)
    {
        // Saving the same request id again replaces the earlier row.
        _rows[record.RequestId] = (record, JsonSerializer.Serialize(record.Envelope, WorkflowSerialization.Options));
        return Task.CompletedTask;
    }

    public Task<SuspensionRecord?> GetAsync(string requestId, CancellationToken ct = default) =>
        Task.FromResult(_rows.TryGetValue(requestId, out var r) ? Map(r) : null);

    public Task DeleteAsync(string requestId, CancellationToken ct = default)
    {
        _rows.Remove(requestId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists every saved row. A row stays pending until DeleteAsync removes it.
    /// </summary>
    public Task<IReadOnlyList<SuspensionRecord>> ListPendingAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SuspensionRecord>>(_rows.Values.Select(Map).ToList());

    /// <summary>
    /// Swaps in the deserialised envelope, so anything that does not survive
    /// WorkflowSerialization's round trip shows up in tests.
    /// </summary>
    private static SuspensionRecord Map((SuspensionRecord Record, string Envelope) row) =>
        row.Record with { Envelope = JsonSerializer.Deserialize<ResumeEnvelope>(row.Envelope, WorkflowSerialization.Options)! };
}
