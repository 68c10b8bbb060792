/*
 * Tests the remember and forget MCP commands against the real application services, wired to
 * in-memory rows, vectors and focuses. The constructor registers the application services plus the
 * repository, vector store and embedding ports, then resolves one IExperienceService that both
 * command tools share. The tests expect remember to write an experience row, save a focus
 * aggregate and add a vector point named after the focus, and forget to remove the row by its
 * database id. xUnit builds a new class instance per test, so every test starts with empty stores.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.AI.Embeddings;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Extensions;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using ValraVan.Tests.Application;
using static ValraVan.Tests.Application.ExperienceServiceTests;

namespace ValraVan.Tests.MCP.Commands;

public class RememberForgetCommandTests
{
    /// <summary>
    /// The assertions read these stores back directly: _rows by database id, _vectors by focus key
    /// and _focuses by focus key.
    /// </summary>
    private readonly MemExperiences _rows = new();
    private readonly MemVectors _vectors = new();
    private readonly MemFocuses _focuses = new();
    private readonly IExperienceService _experiences;

    public RememberForgetCommandTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDistributedMemoryCache();
        services.AddValraVanApplicationServices();
        // These ports are registered after AddValraVanApplicationServices, and Microsoft DI
        // resolves the last registration of a service type. The same _rows and _vectors instances
        // also back the assertions.
        services.AddSingleton(PortFake.Of<ValraVan.Domain.Repositories.IExperienceRepository>(_rows));
        services.AddSingleton(PortFake.Of<IVectorStore>(_vectors));
        services.AddSingleton(PortFake.Of<IEmbeddingService>(new WordHashEmbeddings()));
        _experiences = services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IExperienceService>();
    }

    /// <summary>
    /// Each call builds a fresh tool over the shared stores. signedIn only changes the caller
    /// passed through McpCaller.Http, and the vector store given here is the same _vectors the
    /// experience service writes to.
    /// </summary>
    private RememberCommandTool Remember(bool signedIn = true) => new(
        _focuses, PortFake.Of<IFocusCoherenceStore>(new object()), new WordEmbeddingCache(), _experiences,
        McpCaller.Identity, McpCaller.Http(signedIn: signedIn), NullLogger<RememberCommandTool>.Instance, PortFake.Of<IVectorStore>(_vectors));

    private ForgetCommandTool Forget() => new(_experiences, NullLogger<ForgetCommandTool>.Instance);

    [Fact]
    public async Task Remember_creates_the_experience_and_encodes_it_in_the_focus_then_forget_retracts_it()
    {
        var remembered = await Remember().HandleAsync(
            new RememberRequest("jwt-fix", "Fixed the expired token by refreshing early", Focus: "auth-review", Tags: "auth, jwt"));

        var response = remembered.Value!;
        // The explicit Focus is expected back as the focus key, with the status "committed".
        Assert.Equal(("committed", "auth-review"), (response.Status, response.Focus));
        var row = _rows.Rows[response.DatabaseId];
        Assert.Equal(("jwt-fix", "memory"), (row.Title, row.Category));
        var focus = _focuses.Saved["auth-review"];
        Assert.Equal("jwt-fix", Assert.Single(focus.Items).Key);
        Assert.True(_vectors.Points.ContainsKey("auth-review"));

        var forgotten = await Forget().HandleAsync(new ForgetRequest(response.DatabaseId));
        Assert.Equal("deleted", forgotten.Value!.Status);
        Assert.Empty(_rows.Rows);
        // A second forget of the same id finds no row and must return ErrorCodes.NotFound rather
        // than succeed again.
        Assert.Equal(ErrorCodes.NotFound, (await Forget().HandleAsync(new ForgetRequest(response.DatabaseId))).Error!.Code);
    }

    [Fact]
    public async Task Two_memories_with_the_same_opening_words_get_a_focus_each()
    {
        // No Focus is given, so the tool picks one. Both contents share every word up to the
        // colon, yet each is expected to get its own focus and its own vector point.
        var first = await Remember().HandleAsync(new RememberRequest("migrate", "Deploy checklist for the billing service: run migrations first") { UserId = "u1" });
        var second = await Remember().HandleAsync(new RememberRequest("drain", "Deploy checklist for the billing service: drain the queue first") { UserId = "u1" });

        Assert.NotEqual(first.Value!.Focus, second.Value!.Focus);
        Assert.Equal(2, _vectors.Points.Count);
    }

    [Fact]
    public async Task An_anonymous_remember_writes_nothing_and_a_blank_forget_is_refused()
    {
        // Signed out, remember must be refused with Unauthorized before any store is touched, so
        // rows and focuses stay empty.
        var refused = await Remember(signedIn: false).HandleAsync(new RememberRequest("k", "content"));

        Assert.Equal(ResultErrorCodes.Unauthorized, refused.Error!.Code);
        Assert.Empty(_rows.Rows);
        Assert.Empty(_focuses.Saved);
        // A whitespace-only id is rejected as "invalid_input".
        Assert.Equal("invalid_input", (await Forget().HandleAsync(new ForgetRequest(" "))).Error!.Code);
    }

    /// <summary>Focus repository keeping each saved aggregate in memory.</summary>
    private sealed class MemFocuses : IFocusRepository
    {
        public readonly Dictionary<string, Focus> Saved = new();
        /// <summary>
        /// GetValueOrDefault gives null for a key that was never saved.
        /// </summary>
        public Task<Focus?> LoadAsync(string focusKey, CancellationToken ct = default) => Task.FromResult(Saved.GetValueOrDefault(focusKey));
        /// <summary>
        /// Saving overwrites by FocusKey, so the last save of a focus wins.
        /// </summary>
        public Task SaveAsync(Focus focus, CancellationToken ct = default) { Saved[focus.FocusKey] = focus; return Task.CompletedTask; }
    }

    /// <summary>The embedding model behind the cache: bag-of-words vectors.</summary>
    private sealed class WordEmbeddingCache : IEmbeddingCacheService
    {
        /// <summary>
        /// This computes a new embedding on every call and stores nothing, so InvalidateAsync has
        /// nothing to drop.
        /// </summary>
        public async Task<Result<float[]>> GetOrComputeEmbeddingAsync(string text, CancellationToken cancellationToken = default) =>
            Result<float[]>.Success(await new WordHashEmbeddings().GenerateEmbeddingAsync(text, cancellationToken));
        public Task InvalidateAsync(string text, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
