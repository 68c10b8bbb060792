/*
 * Tests the MCP workflow command tools end to end. Start runs against the in-memory
 * WorkflowHarness, while list, get and rebuild read a PostgreSQL read model kept by the
 * McpWorkflowDatabase class fixture. The read model is not fed automatically: the start test loads
 * the case from the harness, projects it and upserts it before listing or fetching. Most tests use
 * the default McpCaller.Http() caller, and McpCaller.Http("t2") shows that a caller from another
 * tenant cannot see the case.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.Tests.Workflow.Application;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using ValraVan.Workflow.Infrastructure.Postgres;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.MCP.Commands;

/// <summary>A read-model database of its own on the PostgreSQL named by VALRAVAN_TEST_POSTGRES, dropped after the class.</summary>
public sealed class McpWorkflowDatabase : IAsyncLifetime
{
    /// <summary>
    /// The Database property overrides whatever the environment variable names, so only host and
    /// credentials come from it, and this fixture creates and drops its own database rather than
    /// the one named there.
    /// </summary>
    private readonly string _connection = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("VALRAVAN_TEST_POSTGRES")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database=valravan_test")
    { Database = "valravan_test_mcp_workflow" }.ConnectionString;

    public WorkflowDbContext Create() =>
        new(new DbContextOptionsBuilder<WorkflowDbContext>().UseNpgsql(_connection).Options);

    /// <summary>
    /// Drops any leftover database from an earlier run before migrating, so the class always starts
    /// from an empty, fully migrated schema.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var db = Create();
        await db.Database.EnsureDeletedAsync();
        await db.Database.MigrateAsync();
    }

    /// <summary>
    /// xUnit calls this once after every test in the class has run, because the type is used as an
    /// IClassFixture.
    /// </summary>
    public async Task DisposeAsync()
    {
        await using var db = Create();
        await db.Database.EnsureDeletedAsync();
    }
}

public class WorkflowCommandTests(McpWorkflowDatabase database) : IClassFixture<McpWorkflowDatabase>
{
    /// <summary>
    /// A single-version definition keyed "triage" whose start node is "Open", with one arc, also
    /// named "triage", from "Open" to "Triaged".
    /// </summary>
    private static readonly WorkflowDefinition Triage = new("triage", 1, [], [], [Node("Open"), Node("Triaged", true)],
        [Arc("triage", "Open", "Triaged")], "Open");

    [Fact]
    public async Task Start_is_idempotent_per_subject_and_the_projected_case_is_listed_and_fetched_for_its_tenant_only()
    {
        await using var h = new WorkflowHarness();
        await h.Definitions.AppendVersionAsync("t1", Triage);
        var start = new WorkflowStartCommandTool(h.Starter, h.Definitions, McpCaller.Identity, McpCaller.Http());

        // The two starts differ in their third value ("dup" and then null) but share the
        // definition and subject "GH-7". Because they still resolve to one case, the match depends
        // on definition and subject, not on that third value.
        var first = (await start.HandleAsync(new WorkflowStartRequestDto("triage", "GH-7", "dup"))).Value!;
        var again = (await start.HandleAsync(new WorkflowStartRequestDto("triage", "GH-7", null))).Value!;
        // The expected tuple is (the same WorkflowId, version 1, false, true): the first start is
        // new and on version 1, and the second reports that the case already existed.
        Assert.Equal((first.WorkflowId, 1, false, true), (again.WorkflowId, first.DefinitionVersion, first.AlreadyExisted, again.AlreadyExisted));

        await using var db = database.Create();
        var reads = new PostgresWorkflowReadStore(db);
        // Loads the case from the harness, projects it with the current UTC time and upserts the
        // result. Without this step, the list and get calls below would find nothing.
        await reads.UpsertAsync(WorkflowProjector.Project(await h.LoadAsync(first.WorkflowId), DateTime.UtcNow));

        var listed = (await new WorkflowListCommandTool(reads, McpCaller.Identity, McpCaller.Http())
            .HandleAsync(new WorkflowListRequest("triage", "running", "Open", 10, 0))).Value!;
        Assert.Equal((1, first.WorkflowId), (listed.Total, Assert.Single(listed.Cases).WorkflowId));
        Assert.Equal(["Open"], listed.Cases[0].Nodes);

        var fetched = await new WorkflowGetCommandTool(reads, McpCaller.Identity, McpCaller.Http())
            .HandleAsync(new WorkflowGetRequest(first.WorkflowId));
        Assert.Equal("Open", Assert.Single(fetched.Value!.Tokens).Node);
        // The same id requested by a caller in tenant "t2" returns not_found rather than the case,
        // so get filters by tenant and not by id alone.
        var foreign = await new WorkflowGetCommandTool(reads, McpCaller.Identity, McpCaller.Http("t2"))
            .HandleAsync(new WorkflowGetRequest(first.WorkflowId));
        Assert.Equal("not_found", foreign.Error!.Code);
    }

    /// <summary>
    /// Three refusals: a null subject, a definition key that was never appended for the tenant, and
    /// a key made only of whitespace. All three map to invalid_input.
    /// </summary>
    [Theory]
    [InlineData("triage", null)]
    [InlineData("unknown", "GH-7")]
    [InlineData(" ", "GH-7")]
    public async Task A_start_without_subject_or_definition_is_refused(string key, string? subject)
    {
        await using var h = new WorkflowHarness();
        await h.Definitions.AppendVersionAsync("t1", Triage);

        var result = await new WorkflowStartCommandTool(h.Starter, h.Definitions, McpCaller.Identity, McpCaller.Http())
            .HandleAsync(new WorkflowStartRequestDto(key, subject, null));

        Assert.Equal("invalid_input", result.Error!.Code);
    }

    [Fact]
    public async Task A_list_with_an_unknown_status_is_refused()
    {
        // No case is inserted here, because the status "sleeping" is refused before the store's
        // contents could matter.
        await using var db = database.Create();
        var result = await new WorkflowListCommandTool(new PostgresWorkflowReadStore(db), McpCaller.Identity, McpCaller.Http())
            .HandleAsync(new WorkflowListRequest(null, "sleeping", null, 10, 0));

        Assert.Equal("invalid_input", result.Error!.Code);
    }

    [Fact]
    public async Task A_rebuild_by_a_tenant_user_without_the_admin_role_is_refused()
    {
        await using var h = new WorkflowHarness();
        await using var db = database.Create();
        // Error?.Code is used so that an unexpected success fails the Assert.Equal against null
        // instead of throwing a NullReferenceException.
        var rebuilder = new WorkflowReadModelRebuilder(h.Events, h.Cases(), new PostgresWorkflowReadStore(db));

        var result = await new WorkflowRebuildCommandTool(rebuilder, McpCaller.Identity, McpCaller.Http()).HandleAsync();

        Assert.Equal("forbidden", result.Error?.Code);
    }
}
