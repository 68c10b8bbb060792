/*
 * Tests three adapters. A lifecycle trigger filter is evaluated against a context dictionary. The
 * sandbox invoker maps dispatcher results and exceptions to error codes, and it passes the
 * workflow scope on as the caller scope. A Redis-backed detector records workflow starts per
 * aggregate and writes an audit event when a different template starts on the same aggregate, and
 * it must not throw when Redis is unreachable. The conflict test needs a real Redis server on the
 * local default port.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using StackExchange.Redis;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Abstractions.Operations;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Adapters;

namespace ValraVan.Tests.Workflow.Adapters;

public class WorkflowAdapterTests
{
    /// <summary>
    /// The compound filter holds because stage is "review" and 5 &gt; 3. A null filter matches any
    /// context. The malformed "stage ==" yields false instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("stage == \"review\" && score > 3", true)]
    [InlineData("stage == \"done\"", false)]
    [InlineData(null, true)]
    [InlineData("stage ==", false)]
    public void Trigger_filter_matches_the_lifecycle_context(string? filter, bool expected)
    {
        var evaluator = new LifecycleTriggerEvaluator(NullLogger<LifecycleTriggerEvaluator>.Instance);
        Assert.Equal(expected, evaluator.Matches(filter, new Dictionary<string, object?> { ["stage"] = "review", ["score"] = 5m }));
    }

    /// <summary>
    /// "ok" and "fail" return a result whose Success decides the code. "disabled" and "consent"
    /// throw, and those exceptions must become the error codes shown rather than escape.
    /// </summary>
    [Theory]
    [InlineData("ok", true, null)]
    [InlineData("fail", false, "RESULT_FAILURE")]
    [InlineData("disabled", false, "PLUGIN_DISABLED")]
    [InlineData("consent", false, "CONSENT_DENIED")]
    public async Task Step_runs_through_the_sandbox_dispatcher_as_the_scope_user(string behaviour, bool success, string? code)
    {
        var dispatcher = new Dispatcher(behaviour);
        var invoker = new PluginSandboxWorkflowInvoker(dispatcher, NullLogger<PluginSandboxWorkflowInvoker>.Instance);
        var result = await invoker.InvokeAsync("github", "issues.list", JsonDocument.Parse("{}"),
            new WorkflowOperationScope("t1", "u1", "u1@x"), "c1", CancellationToken.None);

        Assert.Equal((success, code), (result.Success, result.ErrorCode));
        // The dispatcher must see the scope's user and tenant, so the plugin runs as that user.
        Assert.Equal(("u1", "t1"), (dispatcher.Scope!.UserId, dispatcher.Scope.TenantId));
    }

    [Fact]
    public async Task Overlapping_starts_on_one_aggregate_emit_one_conflict_audit_per_other_template()
    {
        // abortConnect=false lets the connect return while disconnected, so the next assertion can
        // fail with a clear message instead of an exception.
        await using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379,abortConnect=false,connectTimeout=2000");
        Assert.True(redis.IsConnected, "redis-server must run on 127.0.0.1:6379");
        var audit = new Audit();
        var detector = new RedisMutationConflictDetector(redis, audit, NullLogger<RedisMutationConflictDetector>.Instance);
        // A random aggregate id keeps runs apart on a shared Redis.
        var aggregate = "order:" + Guid.NewGuid();

        await detector.RecordWorkflowStartAsync(aggregate, "tpl-a", "api");
        // Repeating the same template on the aggregate is not a conflict, so nothing is audited.
        await detector.RecordWorkflowStartAsync(aggregate, "tpl-a", "api");
        Assert.Empty(audit.Events);

        // A second template on the same aggregate yields exactly one audit event, and its details
        // name the template already recorded.
        await detector.RecordWorkflowStartAsync(aggregate, "tpl-b", "scheduler");
        var evt = Assert.Single(audit.Events);
        Assert.Equal("potential-mutation-conflict", evt.EventType);
        Assert.Contains("tpl-a", evt.Details);
        // Removes the detector's key for this aggregate so the data does not outlive the test.
        await redis.GetDatabase().KeyDeleteAsync("mut-conflict:" + aggregate);
    }

    [Fact]
    public async Task Detector_fails_open_when_redis_is_unreachable()
    {
        // Port 1 with short timeouts makes every Redis call fail fast. The test passes if the call
        // below returns without throwing.
        await using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:1,abortConnect=false,connectTimeout=200,connectRetry=0,asyncTimeout=300,syncTimeout=300");
        var detector = new RedisMutationConflictDetector(redis, new Audit(), NullLogger<RedisMutationConflictDetector>.Instance);
        await detector.RecordWorkflowStartAsync("order:1", "tpl-a", "api");
    }

    /// <summary>
    /// Records the caller scope it was given and answers by behaviour. The throwing cases throw
    /// from the call itself, not inside a returned task, so the invoker must catch a synchronous
    /// throw.
    /// </summary>
    private sealed class Dispatcher(string behaviour) : IPluginSandboxDispatcher
    {
        public ScopeContext? Scope { get; private set; }

        public Task<PluginResult> DispatchAsync(string key, string operationString, JsonDocument parameters,
            ScopeContext? callerScope = null, string? correlationId = null, CancellationToken ct = default)
        {
            Scope = callerScope;
            return behaviour switch
            {
                "disabled" => throw new PluginDisabledException(key),
                "consent" => throw new PluginConsentException(key, operationString, "denied", "no consent"),
                _ => Task.FromResult(new PluginResult { Success = behaviour == "ok", Error = "boom" }),
            };
        }
    }

    /// <summary>
    /// Keeps audit events in memory for assertions. GetRecentAsync ignores the plugin name and
    /// limit and returns them all.
    /// </summary>
    private sealed class Audit : IPluginAuditLog
    {
        public List<PluginAuditEvent> Events { get; } = [];
        public Task LogAsync(PluginAuditEvent evt, CancellationToken ct = default) { Events.Add(evt); return Task.CompletedTask; }
        public Task<IReadOnlyList<PluginAuditEvent>> GetRecentAsync(string pluginName, int limit = 100, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<PluginAuditEvent>>(Events);
    }
}
