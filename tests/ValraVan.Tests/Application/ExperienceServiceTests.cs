/*
 * Tests run the application's own services, registered by AddValraVanApplicationServices, against
 * in-memory classes for the experience repository, the vector store, the embedding service and the
 * graph store, each adapted to its interface by PortFake.Of. The tests then check the stored state
 * directly: they create experiences with embeddings, search them by cosine score, update them, and
 * delete them while reading the returned outcome flags. They also check that a repeated entity key
 * upserts, that invalid input is refused, and that graph links can be removed. The embeddings hash
 * words into 256 buckets, so texts that share words land near each other.
 */
using ValraVan.AI.Embeddings;
using ValraVan.Application.Abstractions;
using ValraVan.Application.DTOs;
using ValraVan.Application.Extensions;
using ValraVan.Application.Interfaces;
using ValraVan.Application.Services;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValraVan.Tests.Application;

public class ExperienceServiceTests
{
    /// <summary>
    /// These instances are kept as fields so that assertions can read the same dictionaries the
    /// service writes to.
    /// </summary>
    private readonly MemExperiences _rows = new();
    private readonly MemVectors _vectors = new();
    private readonly IExperienceService _service;

    public ExperienceServiceTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // AddDistributedMemoryCache registers an in-process IDistributedCache, so the container
        // can build without an external cache.
        services.AddDistributedMemoryCache();
        services.AddValraVanApplicationServices();
        // Each port is a singleton over this test's own instance, so state stays shared between
        // the service and the assertions for the whole test.
        services.AddSingleton(PortFake.Of<IExperienceRepository>(_rows));
        services.AddSingleton(PortFake.Of<IVectorStore>(_vectors));
        services.AddSingleton(PortFake.Of<IEmbeddingService>(new WordHashEmbeddings()));
        // The service is resolved from a scope, so registrations with a scoped lifetime can also
        // be resolved.
        _service = services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IExperienceService>();
    }

    /// <summary>
    /// The description is the title plus a fixed suffix and every request carries the tag "ops";
    /// the entity key is optional and is used by the upsert test.
    /// </summary>
    private static CreateExperienceRequest Request(string title, string problem, string? entityKey = null) => new()
    {
        Category = "trap",
        Title = title,
        Description = title + " seen in production",
        Problem = problem,
        Solution = "documented fix",
        CreatedBy = "agent-1",
        EntityKey = entityKey,
        Tags = ["ops"],
    };

    [Fact]
    public async Task Create_read_update_search_and_delete_go_through_the_coordinator()
    {
        var redis = (await _service.CreateExperienceWithEmbeddingAsync(
            Request("Redis pool exhausted", "redis connection pool exhausted under load"))).Value!;
        var css = (await _service.CreateExperienceWithEmbeddingAsync(
            Request("Button misaligned", "css flexbox button misaligned on mobile"))).Value!;
        Assert.True(redis.IsEmbedded);
        // Each embedded create upserts one point, so two creates give two points.
        Assert.Equal(2, _vectors.Points.Count);

        // Under the word-hash embedding, only the Redis text shares the query's words, so at a
        // threshold of 0.2 the flexbox text does not appear in the results.
        var hits = await _service.SearchSimilarAsync("redis connection pool", scoreThreshold: 0.2);
        Assert.Equal(redis.Id, Assert.Single(hits.Value!).Id);

        var updated = await _service.UpdateExperienceAsync(redis.Id, new UpdateExperienceRequest
        {
            Title = "Redis pool exhausted", Description = "d", Problem = "p", Solution = "raise the pool size", Tags = ["redis"],
        });
        Assert.True(updated.IsSuccess);
        var read = (await _service.GetExperienceAsync(redis.Id)).Value!;
        Assert.Equal("raise the pool size", read.Solution);
        // The existing tag "ops" is kept and "redis" is added, so an update merges tags rather
        // than replacing them.
        Assert.Equal(new[] { "ops", "redis" }, read.Tags);
        // After an update the experience is no longer marked as embedded; this call does not
        // create a new vector.
        Assert.False(read.IsEmbedded);

        var deleted = await _service.DeleteExperienceAsync(css.Id);
        // All five flags are true for an embedded experience whose row and vector were both
        // removed.
        Assert.Equal(new ExperienceDeletionOutcome(true, true, true, true, true), deleted);
        Assert.False(_vectors.Points.ContainsKey(css.Id));
        Assert.Equal(ErrorCodes.NotFound, (await _service.GetExperienceAsync(css.Id)).Error!.Code);
        // A second delete of the same id returns the NotFound outcome rather than throwing.
        Assert.Equal(ExperienceDeletionOutcome.NotFound, await _service.DeleteExperienceAsync(css.Id));
    }

    [Fact]
    public async Task A_vector_that_cannot_be_evicted_is_reported_but_the_row_is_still_deleted()
    {
        var created = (await _service.CreateExperienceWithEmbeddingAsync(Request("Disk full", "disk full on node"))).Value!;
        // From here on, the vector store's DeleteAsync throws IOException.
        _vectors.FailDeletes = true;

        var outcome = await _service.DeleteExperienceAsync(created.Id);

        Assert.True(outcome.WasEmbedded);
        // The eviction failure only shows up as VectorEvicted false; the row and the snapshot are
        // still deleted.
        Assert.False(outcome.VectorEvicted);
        Assert.True(outcome.SnapshotDeleted);
        Assert.Empty(_rows.Rows);
    }

    [Fact]
    public async Task A_repeated_entity_key_updates_the_existing_experience()
    {
        var first = (await _service.CreateExperienceAsync(Request("Issue 1", "build breaks", entityKey: "github:1"))).Value!;
        // With the same entity key "github:1", the second create returns the first experience's id
        // and overwrites its title, leaving one row.
        var second = (await _service.CreateExperienceAsync(Request("Issue 1 (renamed)", "build breaks", entityKey: "github:1"))).Value!;

        Assert.Equal(first.Id, second.Id);
        Assert.Equal("Issue 1 (renamed)", Assert.Single(_rows.Rows.Values).Title);
    }

    /// <summary>
    /// The cases are an empty title, an empty problem, and a title holding a script tag; each must
    /// fail validation before anything is stored.
    /// </summary>
    [Theory]
    [InlineData("", "problem")]
    [InlineData("title", "")]
    [InlineData("<script>x</script>", "problem")]
    public async Task An_invalid_create_is_refused_and_nothing_is_stored(string title, string problem)
    {
        var result = await _service.CreateExperienceAsync(Request(title, problem));

        Assert.Equal(ErrorCodes.Validation, result.Error!.Code);
        Assert.Empty(_rows.Rows);
    }

    [Fact]
    public async Task A_removed_hard_link_is_no_longer_followed_from_either_end()
    {
        var graph = new MemGraph();
        // The graph service is built directly rather than taken from the container, so it can use
        // this test's MemGraph.
        var service = new ExperienceGraphService(PortFake.Of<IExperienceRepository>(_rows), PortFake.Of<IVectorStore>(_vectors),
            PortFake.Of<IEmbeddingService>(new WordHashEmbeddings()), PortFake.Of<IGraphStore>(graph), NullLogger<ExperienceGraphService>.Instance);
        var link = await service.CreateHardLinkAsync("a", "b", "caused-by");

        await service.RemoveLinkAsync(link.Id);

        // Once the link is removed, traversal from either end returns only the starting node.
        Assert.Equal(new[] { "a" }, (await service.TraverseGraphAsync("a")).Select(n => n.ExperienceId));
        Assert.Equal(new[] { "b" }, (await service.TraverseGraphAsync("b")).Select(n => n.ExperienceId));
    }

    /// <summary>
    /// Nodes and links are stored as JSON strings keyed by id; a missing id gives a null result,
    /// which the null-forgiving operator passes through.
    /// </summary>
    public sealed class MemGraph
    {
        public readonly Dictionary<string, string> Nodes = new(), Links = new();

        public Task<string> GetNodeJsonAsync(string id, CancellationToken ct) => Task.FromResult(Nodes.GetValueOrDefault(id)!);
        public Task SetNodeJsonAsync(string id, string json, CancellationToken ct) { Nodes[id] = json; return Task.CompletedTask; }
        public Task<string> GetLinkJsonAsync(string id, CancellationToken ct) => Task.FromResult(Links.GetValueOrDefault(id)!);
        public Task SetLinkJsonAsync(string id, string json, CancellationToken ct) { Links[id] = json; return Task.CompletedTask; }
        public Task DeleteLinkAsync(string id, CancellationToken ct) { Links.Remove(id); return Task.CompletedTask; }
    }

    /// <summary>
    /// UpdateAsync is the same as SaveAsync (last write wins), GetByIdAsync gives null for an
    /// unknown id, and DeleteAsync reports whether a row was actually removed.
    /// </summary>
    public sealed class MemExperiences
    {
        public readonly Dictionary<string, Experience> Rows = new();

        public Task<Experience> SaveAsync(Experience e, CancellationToken ct) { Rows[e.Id] = e; return Task.FromResult(e); }
        public Task<Experience> UpdateAsync(Experience e, CancellationToken ct) => SaveAsync(e, ct);
        public Task<Experience> GetByIdAsync(string id, CancellationToken ct) => Task.FromResult(Rows.GetValueOrDefault(id)!);
        public Task<bool> DeleteAsync(string id, CancellationToken ct) => Task.FromResult(Rows.Remove(id));
        public Task<Experience> FindByEntityKeyAsync(string key, CancellationToken ct) =>
            Task.FromResult(Rows.Values.FirstOrDefault(e => e.EntityKey == key)!);
        /// <summary>
        /// Unknown ids are skipped, and the known ones come back in the order they were asked for.
        /// </summary>
        public Task<IEnumerable<Experience>> FindByIdsAsync(IEnumerable<string> ids, CancellationToken ct) =>
            Task.FromResult<IEnumerable<Experience>>(ids.Where(Rows.ContainsKey).Select(i => Rows[i]).ToList());
    }

    /// <summary>
    /// Every collection is reported as existing; setting FailDeletes makes deletes fail so that the
    /// eviction-failure path can be tested.
    /// </summary>
    public sealed class MemVectors
    {
        public readonly Dictionary<string, VectorRecord> Points = new();
        public bool FailDeletes;

        public Task<bool> CollectionExistsAsync(string collection, CancellationToken ct) => Task.FromResult(true);
        public Task UpsertAsync(string collection, VectorRecord record, CancellationToken ct) { Points[record.Id] = record; return Task.CompletedTask; }

        public Task DeleteAsync(string collection, string id, CancellationToken ct)
        {
            if (FailDeletes) throw new IOException("vector store unreachable");
            Points.Remove(id);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The collection name and the filter are ignored: every point is scored by cosine, points
        /// below the threshold are dropped, and the rest are sorted highest first and cut to the
        /// limit.
        /// </summary>
        public Task<IEnumerable<SearchResult>> SearchAsync(string collection, float[] query, int limit, double threshold,
            IDictionary<string, object>? filter, CancellationToken ct) =>
            Task.FromResult<IEnumerable<SearchResult>>(Points.Values
                .Select(p => new SearchResult { Id = p.Id, Score = Cosine(query, p.Vector) })
                .Where(r => r.Score >= threshold).OrderByDescending(r => r.Score).Take(limit).ToList());

        /// <summary>
        /// A zero vector on either side scores 0 rather than NaN. Example: for a=[1,1,0] and
        /// b=[1,0,0], dot is 1, na is 2 and nb is 1, giving 1/√2 ≈ 0.707.
        /// </summary>
        private static double Cosine(float[] a, float[] b)
        {
            double dot = 0, na = 0, nb = 0;
            for (var i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
            return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
        }
    }

    /// <summary>Bag-of-words vectors: texts sharing words score close.</summary>
    public sealed class WordHashEmbeddings
    {
        /// <summary>
        /// This matches the 256-slot vectors that GenerateEmbeddingAsync returns.
        /// </summary>
        public int GetEmbeddingDimension() => 256;

        public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken ct)
        {
            var v = new float[256];
            // Words of two letters or fewer are dropped, so "an ox ran" counts only "ran". Masking
            // the sign bit keeps the hash non-negative before the modulo, and a repeated word adds
            // to its bucket again.
            foreach (var w in text.ToLowerInvariant().Split(' ', ',', '.', '\n').Where(w => w.Length > 2))
                v[(w.Aggregate(17, (h, c) => h * 31 + c) & 0x7fffffff) % 256] += 1;
            return Task.FromResult(v);
        }
    }
}
