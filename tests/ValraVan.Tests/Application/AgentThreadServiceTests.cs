/*
 * Tests the agent thread service as the application's own registration builds it, with the
 * repositories, vector store and embeddings replaced by in-memory classes through PortFake.Of.
 * Every test instance builds its own container and in-memory data, so no thread or experience
 * carries over between tests. The tests follow a thread from get-or-create through change upserts,
 * closing and paged search to summarising, which closes the thread and can store an experience
 * linked to it.
 */
using FluentValidation;
using ValraVan.AI.Embeddings;
using ValraVan.Application.DTOs;
using ValraVan.Application.Extensions;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Application;

public class AgentThreadServiceTests
{
    private readonly MemThreads _threads = new();
    /// <summary>
    /// This is kept as a field so the summarise test can read the experience rows the service
    /// stored.
    /// </summary>
    private readonly ExperienceServiceTests.MemExperiences _experiences = new();
    private readonly IAgentThreadService _service;

    public AgentThreadServiceTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDistributedMemoryCache();
        services.AddValraVanApplicationServices();
        services.AddSingleton(PortFake.Of<IAgentThreadRepository>(_threads));
        services.AddSingleton(PortFake.Of<IExperienceRepository>(_experiences));
        services.AddSingleton(PortFake.Of<IVectorStore>(new ExperienceServiceTests.MemVectors()));
        services.AddSingleton(PortFake.Of<IEmbeddingService>(new ExperienceServiceTests.WordHashEmbeddings()));
        // The service is resolved from a created scope so that scoped application registrations
        // resolve as they would within a request.
        _service = services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IAgentThreadService>();
    }

    /// <summary>
    /// Only the session, user and agent type vary; the project path and tenant "t1" are the same
    /// for every session.
    /// </summary>
    private static GetOrCreateThreadRequest Session(string sessionId, string userId, string agentType = "claude-code") => new()
    {
        AgentType = agentType, AgentSessionId = sessionId, ProjectPath = "/src/app", UserId = userId, TenantId = "t1",
    };

    [Fact]
    public async Task Get_or_create_keeps_one_active_thread_per_session_and_owner()
    {
        var first = await _service.GetOrCreateThreadAsync(Session("s1", "u1"));
        var again = await _service.GetOrCreateThreadAsync(Session("s1", "u1"));
        // MemThreads.FindActiveBySessionIdAsync filters only by session and status. The new thread
        // for "u2" therefore comes from the service comparing the owner itself.
        var otherUser = await _service.GetOrCreateThreadAsync(Session("s1", "u2"));

        Assert.Equal(first.Id, again.Id);
        Assert.NotEqual(first.Id, otherUser.Id);
        Assert.Equal(ThreadStatus.Active, first.Status);
        // An empty agent type is rejected with a thrown ValidationException, not with a failed
        // result.
        await Assert.ThrowsAsync<ValidationException>(() => _service.GetOrCreateThreadAsync(Session("s2", "u1", agentType: "")));
    }

    [Fact]
    public async Task Upserted_changes_count_and_a_closed_thread_takes_no_more()
    {
        var thread = await _service.GetOrCreateThreadAsync(Session("s1", "u1"));
        var change = new UpsertThreadChangeRequest
        {
            ThreadId = thread.Id, Type = ChangeType.FileEdit, FilePath = "src/a.cs", LinesAdded = 3, LinesRemoved = 1,
        };

        var after = (await _service.UpsertChangeAsync(change)).Value!;
        // One file edit with 3 lines added and 1 removed gives UpsertCount 1, FilesModified 1,
        // LinesAdded 3 and LinesRemoved 1.
        Assert.Equal((1, 1, 3, 1), (after.UpsertCount, after.Stats.FilesModified, after.Stats.LinesAdded, after.Stats.LinesRemoved));
        var detail = (await _service.GetThreadAsync(thread.Id)).Value!;
        // The extension is taken from "src/a.cs" as "cs", without the dot.
        Assert.Equal("cs", Assert.Single(detail.Changes).Meta!.FileExtension);

        // The same request object is reused and changed in place. An unknown thread id comes back
        // as a NotFound error in the result, not as an exception.
        change.ThreadId = "missing";
        Assert.Equal(ErrorCodes.NotFound, (await _service.UpsertChangeAsync(change)).Error!.Code);

        Assert.True((await _service.CloseThreadAsync(thread.Id)).IsSuccess);
        change.ThreadId = thread.Id;
        // Once the thread is closed, the same valid change is refused with Conflict.
        Assert.Equal(ErrorCodes.Conflict, (await _service.UpsertChangeAsync(change)).Error!.Code);
    }

    [Fact]
    public async Task Search_filters_and_pages_threads()
    {
        await _service.GetOrCreateThreadAsync(Session("s1", "u1"));
        await _service.GetOrCreateThreadAsync(Session("s2", "u1"));
        await _service.GetOrCreateThreadAsync(Session("s3", "u1", agentType: "opencode"));

        var page = await _service.SearchThreadsAsync(new SearchThreadsRequest { AgentType = "claude-code", PageSize = 1 });

        // Two of the three threads are "claude-code". With PageSize 1 that gives TotalCount 2 and
        // TotalPages 2, and the page holds one item.
        Assert.Equal((2L, 2), (page.TotalCount, page.TotalPages));
        Assert.Equal("claude-code", Assert.Single(page.Items).AgentType);
    }

    [Theory]
    [InlineData(0, 20, null)]
    [InlineData(1, 101, null)]
    [InlineData(1, 20, 0)]
    public async Task Search_refuses_out_of_range_paging(int page, int pageSize, int? lastHours)
        => await Assert.ThrowsAsync<ValidationException>(() => _service.SearchThreadsAsync(
            new SearchThreadsRequest { Page = page, PageSize = pageSize, LastHours = lastHours }));

    [Fact]
    public async Task Summarizing_closes_the_thread_and_links_the_experience_made_from_it()
    {
        var thread = await _service.GetOrCreateThreadAsync(Session("s1", "u1"));
        await _service.UpsertChangeAsync(new UpsertThreadChangeRequest { ThreadId = thread.Id, Type = ChangeType.Prompt, Content = "fix the login bug" });

        // CreateExperience asks the service to store an experience from the thread. The summary is
        // expected to include the prompt content upserted above.
        var result = (await _service.SummarizeThreadAsync(new SummarizeThreadRequest { ThreadId = thread.Id, CreateExperience = true })).Value!;

        Assert.Contains("fix the login bug", result.Summary);
        var stored = Assert.Single(_experiences.Rows.Values);
        Assert.Equal(stored.Id, result.CreatedExperienceId);
        var detail = (await _service.GetThreadAsync(thread.Id)).Value!;
        Assert.Equal(ThreadStatus.Closed, detail.Status);
        Assert.Equal([stored.Id], detail.LinkedExperienceIds);
        // The thread was closed by summarising it, so a second summary request is refused with
        // Conflict.
        Assert.Equal(ErrorCodes.Conflict, (await _service.SummarizeThreadAsync(new SummarizeThreadRequest { ThreadId = thread.Id })).Error!.Code);
    }

    /// <summary>
    /// Rows are keyed by thread id. UpdateAsync goes through AddAsync, so an update replaces
    /// whatever instance is stored under that id.
    /// </summary>
    public sealed class MemThreads
    {
        private readonly Dictionary<string, AgentThread> _rows = new();

        public Task<AgentThread> AddAsync(AgentThread t, CancellationToken ct) { _rows[t.Id] = t; return Task.FromResult(t); }
        public Task<AgentThread> UpdateAsync(AgentThread t, CancellationToken ct) => AddAsync(t, ct);
        public Task<AgentThread?> GetByIdAsync(string id, CancellationToken ct) => Task.FromResult(_rows.GetValueOrDefault(id));
        /// <summary>
        /// ToList copies the matches, so writes made after the call do not change the returned
        /// sequence.
        /// </summary>
        public Task<IEnumerable<AgentThread>> FindActiveBySessionIdAsync(string sessionId, CancellationToken ct) =>
            Task.FromResult<IEnumerable<AgentThread>>(_rows.Values.Where(t => t.AgentSessionId == sessionId && t.Status == ThreadStatus.Active).ToList());
        /// <summary>
        /// projectPath is ignored, so every active thread is returned whatever path is asked for.
        /// </summary>
        public Task<IEnumerable<AgentThread>> FindActiveAsync(string? projectPath, CancellationToken ct) =>
            Task.FromResult<IEnumerable<AgentThread>>(_rows.Values.Where(t => t.Status == ThreadStatus.Active).ToList());

        /// <summary>
        /// Only agentType is applied; status, projectPath and lastHours are ignored. Pages are
        /// 1-based, so page 1 skips (1 - 1) * pageSize = 0 rows.
        /// </summary>
        public Task<PagedResult<AgentThread>> SearchPagedAsync(int page, int pageSize, string? agentType, ThreadStatus? status,
            string? projectPath, int? lastHours, CancellationToken ct)
        {
            var all = _rows.Values.Where(t => agentType is null || t.AgentType == agentType).ToList();
            return Task.FromResult(new PagedResult<AgentThread>
            {
                Items = all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), TotalCount = all.Count, Page = page, PageSize = pageSize,
            });
        }
    }
}
