/*
 * Exercises the issue-tracker webhook handler by feeding it raw JSON payloads and checking which
 * calls reach three faked inbox interfaces. Recorder<T> builds each fake as a proxy that logs
 * every method name with its arguments. Each fake answers through an optional callback or with a
 * completed task. Issue and comment events are expected to resolve an aggregate keyed by the issue
 * identifier, then attach a child draft to it through the store. Events with no issue key either
 * take the flat tenant-emit path or are dropped with no call at all. A final test checks that
 * calling the plugin directly is refused.
 */
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Linear;
using ValraVan.Plugin.Linear.Webhooks;
using ValraVan.Webhook.Contracts;

namespace ValraVan.Tests.Plugins.Linear;

/// <summary>Records every call on <typeparamref name="T"/> and answers with <see cref="Answer"/> or a default.</summary>
public class Recorder<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Calls are kept in invocation order, so tests can both count calls by name and pick one out
    /// with Single.
    /// </summary>
    public List<(string Name, object?[] Args)> Calls { get; } = [];
    public Func<string, object?[], object?>? Answer { get; set; }

    public static (T Fake, Recorder<T> Rec) Create()
    {
        // DispatchProxy.Create returns an object that is both a T and a Recorder<T>, so the cast
        // below recovers the recorder view of the same instance.
        var fake = DispatchProxy.Create<T, Recorder<T>>();
        return (fake, (Recorder<T>)(object)fake);
    }

    /// <summary>
    /// Fails the test unless exactly one recorded call has this method name, then returns that
    /// call's arguments for further asserts.
    /// </summary>
    public (string Name, object?[] Args) Single(string name) => Assert.Single(Calls, c => c.Name == name);

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // A null argument array is stored as empty, so Answer and the asserts can always index
        // into Args.
        Calls.Add((method!.Name, args ?? []));
        // The answer callback runs for every call, including calls that return a plain Task, where
        // its value is discarded.
        var value = Answer?.Invoke(method.Name, args ?? []);
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            // For Task<T> with no answer, a value type gets its default instance and a reference
            // type gets null. For example, Task<bool> completes with false.
            value ??= inner.IsValueType ? Activator.CreateInstance(inner) : null;
            // Task.FromResult is generic and the inner type is only known at run time, so the
            // closed method is built by reflection.
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [value]);
        }
        return value;
    }
}

public class LinearWebhookHandlerTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so every test starts with empty call lists.
    /// </summary>
    private readonly (IInboxProducer Fake, Recorder<IInboxProducer> Rec) _inbox = Recorder<IInboxProducer>.Create();
    private readonly (IInboxAggregateStore Fake, Recorder<IInboxAggregateStore> Rec) _store = Recorder<IInboxAggregateStore>.Create();
    private readonly (IInboxAggregateResolver Fake, Recorder<IInboxAggregateResolver> Rec) _resolver = Recorder<IInboxAggregateResolver>.Create();

    /// <summary>
    /// Every resolver call, whatever its name, answers with a fresh aggregate in tenant "t1". The
    /// key comes from the first argument and the snapshot from the third.
    /// </summary>
    public LinearWebhookHandlerTests()
        => _resolver.Rec.Answer = (_, args) => InboxAggregate.Create(Guid.NewGuid(), "t1", (string)args[0]!, "linear.issue", (RemoteSnapshot)args[2]!, DateTime.UtcNow);

    /// <summary>
    /// A new handler is built per delivery with webhook id "d1" and tenant "t1". The id "d1"
    /// reappears in the child SourceId asserted below.
    /// </summary>
    private Task Deliver(string payload)
        => new LinearWebhookHandler(_inbox.Fake, _store.Fake, _resolver.Fake, NullLogger<LinearWebhookHandler>.Instance)
            .HandleAsync(new WebhookEvent { WebhookId = "d1", TenantId = "t1", RawPayload = Encoding.UTF8.GetBytes(payload) });

    [Fact]
    public async Task Urgent_new_issue_resolves_its_aggregate_and_attaches_a_high_child()
    {
        // The payload gives priority 1, which the asserts expect to surface as "high" on both the
        // snapshot and the child draft.
        await Deliver("""{"type":"Issue","action":"create","data":{"identifier":"GRI-42","title":"Crash","priority":1,"team":{"key":"GRI"},"state":{"name":"Todo","type":"unstarted"}}}""");

        var resolve = _resolver.Rec.Single("ResolveAsync");
        Assert.Equal("linear:issue:GRI-42", resolve.Args[0]);
        Assert.Equal("high", ((RemoteSnapshot)resolve.Args[2]!).Priority);
        Assert.Equal("t1", ((ScopeContext)resolve.Args[1]!).TenantId);
        _store.Rec.Single("UpdateSnapshotAsync");
        var child = (InboxItemDraft)_store.Rec.Single("AttachEventAsync").Args[2]!;
        // The SourceId is the aggregate key "linear:issue:GRI-42", then ":created:", then the
        // webhook id "d1".
        Assert.Equal(("issue.created", "high", "linear:issue:GRI-42:created:d1"), (child.Category, child.Priority, child.SourceId));
        Assert.DoesNotContain(_store.Rec.Calls, c => c.Name == "ReopenAsync");
    }

    [Theory]
    [InlineData("started", true)]
    [InlineData("completed", false)]
    public async Task State_change_reopens_only_into_an_active_state(string newStateType, bool reopens)
    {
        // Replace swaps the state type into the template. The updatedFrom.stateId field marks the
        // update as a state change.
        await Deliver("""{"type":"Issue","action":"update","updatedFrom":{"stateId":"s0"},"data":{"identifier":"GRI-42","title":"Crash","state":{"name":"Doing","type":"STATE"}}}""".Replace("STATE", newStateType));

        Assert.Equal(reopens ? 1 : 0, _store.Rec.Calls.Count(c => c.Name == "ReopenAsync"));
        // The payload carries no priority, and in both cases the attached draft is expected at
        // "medium".
        Assert.Equal("medium", ((InboxItemDraft)_store.Rec.Single("AttachEventAsync").Args[2]!).Priority);
    }

    [Fact]
    public async Task Comment_joins_its_issue_aggregate()
    {
        await Deliver("""{"type":"Comment","action":"create","data":{"id":"c9","body":"hi","user":{"name":"Ana"},"issue":{"identifier":"GRI-42"}}}""");

        Assert.Equal("linear:issue:GRI-42", _resolver.Rec.Single("ResolveAsync").Args[0]);
        var child = (InboxItemDraft)_store.Rec.Single("AttachEventAsync").Args[2]!;
        // The comment SourceId combines the issue identifier with the comment id "c9". The summary
        // reads "by <user name>: <body>".
        Assert.Equal(("comment.created", "linear:comment:GRI-42:c9:created", "by Ana: hi"), (child.Category, child.SourceId, child.Summary));
        // A comment joins the issue's aggregate without updating its snapshot.
        Assert.DoesNotContain(_store.Rec.Calls, c => c.Name == "UpdateSnapshotAsync");
    }

    [Theory]
    [InlineData("""{"type":"Project","action":"remove","data":{"id":"p1","name":"Q3"}}""", 1)]
    [InlineData("""{"type":"Reaction","action":"create","data":{"id":"x"}}""", 0)]
    [InlineData("""{"type":"Issue","action":"create","data":{"title":"no identifier"}}""", 0)]
    [InlineData("not json", 0)]
    public async Task Events_without_an_issue_key_take_the_flat_path_or_are_dropped(string payload, int flatRows)
    {
        // Each case must finish without throwing, including the invalid JSON one.
        await Deliver(payload);

        Assert.Empty(_resolver.Rec.Calls);
        Assert.Empty(_store.Rec.Calls);
        // Only the project removal yields one flat tenant row. The reaction, the identifier-less
        // issue and the invalid JSON yield none.
        Assert.Equal(flatRows, _inbox.Rec.Calls.Count(c => c.Name == "EmitTenantAsync"));
        if (flatRows == 1)
            Assert.Equal("project.removed", ((InboxItemDraft)_inbox.Rec.Single("EmitTenantAsync").Args[1]!).Category);
    }

    [Fact]
    public async Task Direct_plugin_calls_are_refused_as_webhook_only()
    {
        // The plugin is constructed with no dependencies, and an Execute request is answered with
        // an error result rather than an exception.
        var result = await new LinearPlugin().ExecuteAsync(new PluginRequest { Operation = PluginOperation.Execute });

        Assert.Equal(("linear.no_operations", "linear"), (result.ErrorCode, result.PluginName));
    }
}
