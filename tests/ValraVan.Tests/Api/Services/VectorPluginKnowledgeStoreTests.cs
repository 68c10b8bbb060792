/*
 * Tests that the vector-backed plugin knowledge store ties each finding to the user in the current
 * plugin call scope. It runs on a SQLite vector file in the temp folder, deleted by Dispose, with
 * a word-hash embedding in place of a model.
 */
using ValraVan.AI.Embeddings;
using ValraVan.Api.Services;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.Storage.Sqlite.Vectors;
using ValraVan.Tests.Application;

namespace ValraVan.Tests.Api.Services;

/// <summary>The shared knowledge store keeps each user's findings to that user.</summary>
public sealed class VectorPluginKnowledgeStoreTests : IDisposable
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"knowledge-{Guid.NewGuid():N}.db");

    public void Dispose() => File.Delete(_db);

    [Fact]
    public async Task A_finding_is_recalled_read_and_forgotten_only_by_the_user_who_saved_it()
    {
        var store = new VectorPluginKnowledgeStore(
            new SqliteVectorStore($"Data Source={_db}"),
            PortFake.Of<IEmbeddingService>(new ExperienceServiceTests.WordHashEmbeddings()));

        // The ambient PluginCallScope sets the caller, so switching between ann and bob changes
        // whose findings every later call sees.
        As("ann");
        var id = await store.RememberAsync(new PluginFinding { Name = "big orders", Sql = "SELECT * FROM orders" });
        As("bob");
        Assert.Empty(await store.RecallAsync("*"));
        Assert.Null(await store.GetAsync(id));
        // Bob's forget must not remove ann's finding, and saving with ann's id must give bob a
        // different id rather than overwrite hers.
        await store.ForgetAsync(id);
        Assert.NotEqual(id, await store.RememberAsync(new PluginFinding { Id = id, Name = "taken over" }));

        As("ann");
        Assert.Equal("big orders", (await store.GetAsync(id))?.Name);
        // Ann's finding is still found by a recall filtered to the sql-explorer category.
        Assert.Equal([id], (await store.RecallAsync("orders", category: "sql-explorer")).Select(f => f.Id));
    }

    /// <summary>
    /// Sets the scope to the sql-explorer plugin and an authenticated user in tenant t1.
    /// </summary>
    private static void As(string user) => PluginCallScope.Current = ("sql-explorer", ScopeContext.FromAuthenticated(user, "t1"));
}
