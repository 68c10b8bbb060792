/*
 * Runs the PostgreSQL-backed workflow stores and migrations against a real server.
 * WorkflowDatabase is the class fixture: it points the connection at a database of its own, and
 * drops and migrates that database before the tests run. It also serves as the DbContext factory.
 * The tests share that one database but use separate tenant ids, keys and request ids. Several
 * tests write through one context and read through a fresh one, so the reads come from the
 * database rather than from tracked entities.
 */
using Dispatch.IO.Saga;
using Dispatch.IO.Saga.EfCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ValraVan.Entities.Abstractions;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Abstractions.Sagas;
using ValraVan.Workflow.Application;
using ValraVan.Workflow.Infrastructure.Postgres;

namespace ValraVan.Tests.Workflow.Postgres;

/// <summary>A database of its own, migrated once for the class and dropped after it.</summary>
public sealed class WorkflowDatabase : IAsyncLifetime, IDbContextFactory<WorkflowDbContext>
{
    /// <summary>
    /// The server comes from VALRAVAN_TEST_POSTGRES or a local default. The database name is then
    /// overridden, so the drops target this database and not the one named in the setting.
    /// </summary>
    public string ConnectionString { get; } = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valravan_test")
    {
        Database = "valravan_test_workflow",
    }.ConnectionString;

    /// <summary>
    /// Both CreateDbContext and the DI registrations in the process-core test use this, so they all
    /// reach the same database.
    /// </summary>
    public void Configure(DbContextOptionsBuilder o) => o.UseNpgsql(ConnectionString);

    public WorkflowDbContext CreateDbContext()
    {
        var o = new DbContextOptionsBuilder<WorkflowDbContext>();
        Configure(o);
        return new WorkflowDbContext(o.Options);
    }

    public async Task InitializeAsync()
    {
        await using var db = CreateDbContext();
        // Dropping first clears whatever an earlier run left behind, so MigrateAsync starts from
        // empty.
        await db.Database.EnsureDeletedAsync();
        await db.Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        await using var db = CreateDbContext();
        await db.Database.EnsureDeletedAsync();
    }
}

/// <summary>093's stores and migrations against the real PostgreSQL named by VALRAVAN_TEST_POSTGRES.</summary>
public class PostgresWorkflowStoresTests(WorkflowDatabase database) : IClassFixture<WorkflowDatabase>
{
    /// <summary>
    /// A fixed UTC instant, so stored timestamps can be compared exactly.
    /// </summary>
    private static readonly DateTime T0 = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    /// <summary>
    /// Two nodes and no arcs, with start as the start node; only the key varies.
    /// </summary>
    private static WorkflowDefinition Definition(string key) =>
        new(key, 1, [], [], [new WorkflowNode("start", null, [], false), new WorkflowNode("done", null, [], true)], [], "start");

    [Fact]
    public async Task Migrations_apply_to_an_empty_database_and_leave_no_model_changes()
    {
        await using var db = database.CreateDbContext();
        // The applied migrations must equal the full list, and the current model must show no
        // changes that lack a migration.
        Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
        Assert.False(db.Database.HasPendingModelChanges());
    }

    [Fact]
    public async Task Suspension_store_saves_replaces_lists_and_deletes()
    {
        var expires = new DateTimeOffset(T0);
        var envelope = new ResumeEnvelope(new EntityRef("orders", "Order", "42", "t1"), new EntityActor("t1", "u1"),
            new WorkflowOperationScope("t1", "u1"), new Dictionary<string, object>(), Definition("susp"));
        await using (var db = database.CreateDbContext())
        {
            var store = new PostgresSuspensionStore(db);
            await store.SaveAsync(new SuspensionRecord("req-1", "case-1", "t1", 0, new TokenId(1), envelope));
            // The second save under the same request id replaces the first, so every field read
            // back comes from this one.
            await store.SaveAsync(new SuspensionRecord("req-1", "case-1", "t2", 2, new TokenId(7), envelope, "saga-1", expires, "child-1"));
        }

        await using (var db = database.CreateDbContext())
        {
            var store = new PostgresSuspensionStore(db);
            var got = await store.GetAsync("req-1");
            Assert.Equal(("t2", 2, 7L, "saga-1", expires, "child-1"),
                (got!.TransitionId, got.EffectIndex, got.TokenId.Value, got.SagaCorrelationId, got.ExpiresAt!.Value, got.ChildCaseId));
            Assert.Equal("susp", got.Envelope.Definition.Key);
            Assert.Contains(await store.ListPendingAsync(), r => r.RequestId == "req-1");

            // Deleting twice must not throw, and a missing record reads back as null.
            await store.DeleteAsync("req-1");
            await store.DeleteAsync("req-1");
            Assert.Null(await store.GetAsync("req-1"));
        }
    }

    [Fact]
    public async Task Definition_store_appends_versions_and_a_retired_latest_hides_the_key()
    {
        // This store takes the fixture as its context factory rather than a single context.
        var store = new PostgresWorkflowDefinitionStore(database);
        // Versions are numbered per tenant and key: a gets 1 and then 2, while b starts again at
        // 1.
        Assert.Equal(1, await store.AppendVersionAsync("t-def", Definition("a")));
        Assert.Equal(2, await store.AppendVersionAsync("t-def", Definition("a")));
        Assert.Equal(1, await store.AppendVersionAsync("t-def", Definition("b")));

        Assert.Equal(2, (await store.GetLatestAsync("t-def", "a"))!.Version);
        Assert.Equal(["a", "b"], (await store.GetActiveAsync("t-def")).Select(v => v.Definition.Key).Order());

        // The retired version becomes a's latest. That hides a from GetLatestAsync and
        // GetActiveAsync, while AnyVersionAsync still finds a's history; another tenant has none.
        await store.AppendVersionAsync("t-def", Definition("a"), retired: true);
        Assert.Null(await store.GetLatestAsync("t-def", "a"));
        Assert.Equal(["b"], (await store.GetActiveAsync("t-def")).Select(v => v.Definition.Key));
        Assert.True(await store.AnyVersionAsync("t-def", "a"));
        Assert.False(await store.AnyVersionAsync("other", "a"));
    }

    [Fact]
    public async Task Read_store_filters_pages_and_replaces_tokens_on_upsert()
    {
        // Started and last-event times are both T0 plus the given minutes.
        WorkflowSummary Summary(string id, WorkflowStatus status, int minutes) =>
            new(id, "t-read", "order", 1, status, 1, 0, T0.AddMinutes(minutes), T0.AddMinutes(minutes), null);

        await using (var db = database.CreateDbContext())
        {
            var store = new PostgresWorkflowReadStore(db);
            await store.UpsertAsync(new WorkflowDetail(Summary("r1", WorkflowStatus.Running, 1),
                [new WorkflowTokenView(1, "review", "/", false, null), new WorkflowTokenView(2, "ship", "/", false, null)],
                new Dictionary<string, string> { ["owner"] = "u1" }));
            await store.UpsertAsync(new WorkflowDetail(Summary("r2", WorkflowStatus.Running, 2),
                [new WorkflowTokenView(1, "ship", "/", false, null)], new Dictionary<string, string>()));
            await store.UpsertAsync(new WorkflowDetail(Summary("r3", WorkflowStatus.Completed, 3), [], new Dictionary<string, string>()));
            // A later upsert of r1 with a newer start keeps the first start and swaps the tokens.
            await store.UpsertAsync(new WorkflowDetail(Summary("r1", WorkflowStatus.Suspended, 4),
                [new WorkflowTokenView(3, "approve", "/", true, "req-9")], new Dictionary<string, string> { ["owner"] = "u2" }));
        }

        await using (var db = database.CreateDbContext())
        {
            var store = new PostgresWorkflowReadStore(db);
            var all = new WorkflowQuery(TenantId: "t-read");
            // Summaries are listed newest last event first: r1 at minute 4 after its second
            // upsert, then r3 at 3, then r2 at 2.
            Assert.Equal(["r1", "r3", "r2"], (await store.ListAsync(all)).Select(s => s.WorkflowId));
            // Offset 1 with limit 1 skips r1 and returns only r3.
            Assert.Equal(["r3"], (await store.ListAsync(all with { Offset = 1, Limit = 1 })).Select(s => s.WorkflowId));
            // The count ignores the page limit and returns all three matches.
            Assert.Equal(3, await store.CountAsync(all with { Limit = 1 }));
            // r1 had a ship token before the upsert replaced its tokens with approve, so only r2
            // matches the node filter.
            Assert.Equal(["r2"], (await store.ListAsync(all with { Node = "ship" })).Select(s => s.WorkflowId));
            Assert.Equal(["r3"], (await store.ListAsync(all with { Status = WorkflowStatus.Completed })).Select(s => s.WorkflowId));

            var detail = (await store.GetAsync("r1"))!;
            // StartedAt keeps minute 1 from the first upsert, while status and last event come
            // from the later upsert.
            Assert.Equal((WorkflowStatus.Suspended, T0.AddMinutes(1), T0.AddMinutes(4)),
                (detail.Summary.Status, detail.Summary.StartedAt, detail.Summary.LastEventAt));
            Assert.Equal([new WorkflowTokenView(3, "approve", "/", true, "req-9")], detail.Tokens);
            Assert.Equal("u2", detail.Participants["owner"]);
            Assert.Null(await store.GetAsync("missing"));
            Assert.False(await store.IsEmptyAsync());
        }
    }

    [Fact]
    public async Task Automation_rule_store_filters_by_tenant_kind_and_enabled()
    {
        AutomationRule Rule(string tenant, string id, string kind, bool enabled) =>
            new(id, tenant, enabled, new AutomationTrigger(kind, "status == 'open'"),
                [new StartWorkflowAction("order", new Dictionary<string, string>(), new Dictionary<string, string>())]);

        await using var db = database.CreateDbContext();
        var store = new PostgresAutomationRuleStore(db);
        await store.UpsertAsync(Rule("ta", "r1", "entity.changed", true));
        await store.UpsertAsync(Rule("ta", "r2", "entity.changed", false));
        await store.UpsertAsync(Rule("ta", "r3", "schedule", true));
        await store.UpsertAsync(Rule("tb", "r1", "entity.changed", true));

        // The disabled r2 and the schedule-kind r3 are excluded. r1 matches in both tenants
        // because rule ids are scoped per tenant.
        Assert.Equal(["ta/r1", "tb/r1"], (await store.GetEnabledByKindAsync(["ta", "tb"], "entity.changed"))
            .Select(r => $"{r.TenantId}/{r.Id}").Order());
        // An empty tenant list returns nothing.
        Assert.Empty(await store.GetEnabledByKindAsync([], "entity.changed"));

        // Disabling through an update moves the rule out of the enabled set; the JSON is rewritten with it.
        await store.UpsertAsync(Rule("ta", "r1", "schedule", false));
        // The updated r1 now has the schedule kind but is disabled, so only r3 comes back.
        Assert.Equal(["r3"], (await store.GetEnabledByKindAsync(["ta"], "schedule")).Select(r => r.Id));
        Assert.Equal("schedule", (await store.GetAsync("ta", "r1"))!.Trigger.Kind);
        Assert.Equal(3, (await store.ListAsync("ta")).Count);

        // Delete reports whether a row was removed. Removing tb's r1 leaves ta's r1 in place.
        Assert.True(await store.DeleteAsync("tb", "r1"));
        Assert.False(await store.DeleteAsync("tb", "r1"));
        Assert.NotNull(await store.GetAsync("ta", "r1"));
    }

    [Fact]
    public async Task Process_core_keeps_saga_state_in_postgres_and_the_read_store_lists_planned_runs()
    {
        var services = new ServiceCollection().AddLogging();
        // The fixture's configuration is registered both as a scoped context and as a singleton
        // factory.
        services.AddDbContext<WorkflowDbContext>(database.Configure, ServiceLifetime.Scoped, ServiceLifetime.Scoped);
        services.AddDbContextFactory<WorkflowDbContext>(database.Configure, ServiceLifetime.Singleton);
        services.AddProcessCore();
        await using var provider = services.BuildServiceProvider();

        // Runs differ only by id and PlanJson; the read store is expected to list only the run
        // that has a plan.
        InterpretedSagaState Run(string id, string? plan) => new()
        {
            CorrelationId = id, DefinitionKey = "refund", DefinitionVersion = 2, Name = "Refund", Description = "d",
            PlanJson = plan, TerminationCode = "",
            Steps = [new SagaStepEntry { StepId = "s1", ActionRef = "crm:refund", Status = SagaStepStatus.Completed }],
        };

        await using (var scope = provider.CreateAsyncScope())
        {
            var states = scope.ServiceProvider.GetRequiredService<ISagaStateStore<InterpretedSagaState>>();
            // AddProcessCore must resolve the saga state store to the EF Core implementation, so
            // saga state is persisted in PostgreSQL.
            Assert.IsType<EfCoreSagaStateStore<InterpretedSagaState>>(states);
            await states.SaveAsync(Run("saga-planned", "{}"), default);
            await states.SaveAsync(Run("saga-ledger", null), default);
        }

        await using (var scope = provider.CreateAsyncScope())
        {
            var runs = scope.ServiceProvider.GetRequiredService<IInterpretedSagaReadStore>();
            // ListAsync(10) returns only saga-planned. The run without a plan is absent from the
            // list, and GetAsync returns null for it.
            var listed = Assert.Single(await runs.ListAsync(10));
            Assert.Equal(("saga-planned", "refund", 2, "crm:refund", "Completed"),
                (listed.SagaId, listed.DefinitionKey, listed.DefinitionVersion, listed.Steps[0].ActionRef, listed.Steps[0].Status));
            // Run never sets CreatedAt, so the stored value is expected to fall within the last
            // few minutes.
            Assert.True(listed.CreatedAt > DateTimeOffset.UtcNow.AddMinutes(-5));
            Assert.Null(await runs.GetAsync("saga-ledger"));
            Assert.Equal("saga-planned", (await runs.GetAsync("saga-planned"))!.SagaId);
        }
    }
}
