/*
 * Tests the workflow monitor service against a fake read store holding three fixed cases and a
 * fake suspension store. The read store filters ListAsync by the query's tenant and offset, but
 * GetAsync returns a case from any tenant. Hiding other tenants' cases on a single read must
 * therefore come from the monitor service.
 */
using ValraVan.Api.Services;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;

namespace ValraVan.Tests.Api.Services;

/// <summary>The workflow monitor: tenant scoping, wait kinds and the cases touching an aggregate.</summary>
public sealed class ServerWorkflowServiceTests
{
    private static readonly DateTime At = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every case is a suspended review workflow. Its subject participant is the given reference,
    /// and its token counts come from the tokens passed.
    /// </summary>
    private static WorkflowDetail Case(string id, string tenant, string subject, params WorkflowTokenView[] tokens) => new(
        new WorkflowSummary(id, tenant, "review", 1, WorkflowStatus.Suspended, tokens.Length, tokens.Count(t => t.Suspended), At, At, null),
        tokens, new Dictionary<string, string> { ["subject"] = subject });

    /// <summary>
    /// c1 has a subject with github: twice and two suspended tokens waiting on child-9 and req-1.
    /// c3 has the same subject in tenant t2.
    /// </summary>
    private static readonly WorkflowDetail[] Cases =
    [
        Case("c1", "t1", "github:github:o/r#7", new WorkflowTokenView(1, "wait", "", true, "child-9"), new WorkflowTokenView(2, "ask", "", true, "req-1")),
        Case("c2", "t1", "github:o/r#8"),
        Case("c3", "t2", "github:github:o/r#7"),
    ];

    private static ServerWorkflowService Build(string tenant)
    {
        var (reads, _) = Fake<IWorkflowReadStore>.Create((name, args) => name switch
        {
            "ListAsync" => Cases.Where(c => c.Summary.TenantId == ((WorkflowQuery)args[0]!).TenantId)
                .Skip(((WorkflowQuery)args[0]!).Offset).Select(c => c.Summary).ToList(),
            "GetAsync" => Cases.FirstOrDefault(c => c.Summary.WorkflowId == (string)args[0]!),
            _ => null,
        });
        // Any suspension id resolves to a record, but only child-9 carries a child case id.
        var (suspensions, _) = Fake<ISuspensionStore>.Create((name, args) => name == "GetAsync"
            ? new SuspensionRecord((string)args[0]!, "c1", "tr", 0, TokenId.First, null!,
                ChildCaseId: (string)args[0]! == "child-9" ? "child-9" : null)
            : null);
        return new ServerWorkflowService(reads, new TestIdentity("u1", tenant), suspensions);
    }

    [Fact]
    public async Task A_case_reads_only_in_its_tenant_with_each_wait_kind()
    {
        var detail = await Build("t1").GetAsync("c1");
        // A suspension with a child case is reported as a subprocess wait, and one without is
        // reported as an approval wait.
        Assert.Equal([UiWorkflowWaitKind.Subprocess, UiWorkflowWaitKind.Approval], detail!.Tokens.Select(t => t.WaitKind));
        Assert.Equal("github:github:o/r#7", detail.Participants["subject"]);
        Assert.Null(await Build("t2").GetAsync("c1"));
    }

    [Fact]
    public async Task Cases_touching_an_aggregate_match_a_participant_reference_in_the_tenant()
    {
        // Searching for github:o/r#7 finds c1, whose subject contains that reference behind an
        // extra github: prefix. It does not find c2, which has #8, or c3, which is in another
        // tenant.
        var rows = await Build("t1").ListForAggregateAsync("github:o/r#7");
        Assert.Equal("c1", Assert.Single(rows).WorkflowId);
    }
}
