/*
 * Tests InboxListCommandTool, the MCP command that lists a caller's active inbox. It takes the
 * tenant and user from the HTTP principal and clamps the requested limit. It then asks the inbox
 * service for page 1 with the status filter and maps the reply. ActiveInbox records the arguments
 * it receives, so the tests can check what reached the service and whether it was called at all.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.Plugin.Abstractions;
using ValraVan.Tests.Application;

namespace ValraVan.Tests.MCP.Commands;

public class InboxListCommandTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh fake and
    /// recorded values do not carry over.
    /// </summary>
    private readonly ActiveInbox _inbox = new();

    /// <summary>
    /// By default the caller is signed in, in tenant t1, with subject u1.
    /// </summary>
    private InboxListCommandTool Tool(string? tenant = "t1", bool signedIn = true) => new(
        PortFake.Of<IInboxService>(_inbox), McpCaller.Identity, McpCaller.Http(tenant, signedIn: signedIn),
        NullLogger<InboxListCommandTool>.Instance);

    [Theory]
    [InlineData(500, 200)]
    [InlineData(0, 1)]
    [InlineData(5, 5)]
    public async Task List_reads_the_first_page_of_the_callers_tenant_with_a_clamped_limit(int asked, int used)
    {
        var listed = (await Tool().HandleAsync(new InboxListRequest(Status: "New", Limit: asked))).Value!;

        Assert.Equal((1, used, "t1", "u1", "New"), (_inbox.Page, _inbox.PageSize, _inbox.Scope!.TenantId, _inbox.Scope.UserId, _inbox.Filter!.Status));
        // TotalCount 7 comes from the fake's reply, not from the single item it returns.
        Assert.Equal((7, used), (listed.TotalCount, listed.Limit));
        Assert.Equal(("a1", "Deploy failed", "System"), (listed.Items[0].Id, listed.Items[0].Title, listed.Items[0].Source));
    }

    [Theory]
    [InlineData("t1", false, "auth_required")]
    [InlineData(null, true, "no_tenant")]
    public async Task An_unscoped_caller_is_refused_before_the_inbox_is_read(string? tenant, bool signedIn, string code)
    {
        // Both refusals happen before GetActiveAsync, which is why Scope stays null.
        var result = await Tool(tenant, signedIn).HandleAsync(new InboxListRequest());

        Assert.Equal(code, result.Error!.Code);
        Assert.Null(_inbox.Scope);
    }

    /// <summary>The inbox store port: records the page asked for and answers one item of seven.</summary>
    public sealed class ActiveInbox
    {
        /// <summary>
        /// Set on each call; a null Scope means the service was never called.
        /// </summary>
        public ScopeContext? Scope;
        public InboxFilter? Filter;
        public int Page, PageSize;

        public Task<InboxPagedResult> GetActiveAsync(ScopeContext scope, InboxFilter filter, int page, int pageSize, CancellationToken ct)
        {
            (Scope, Filter, Page, PageSize) = (scope, filter, page, pageSize);
            return Task.FromResult(new InboxPagedResult
            {
                Items = [new InboxItem { Id = "a1", Title = "Deploy failed", Source = "System", Category = "ops", CreatedAt = DateTime.UtcNow }],
                TotalCount = 7,
            });
        }
    }
}
