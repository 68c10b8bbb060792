/*
 * Exercises the explore, drill and similar query tools against the real application services wired
 * through dependency injection, with the repository, vector, embedding and focus ports backed by
 * small in-memory classes nested at the bottom. The constructor seeds one focus with three items
 * and a stash, plus one record in a continuum vector collection, and each test reads that seed.
 * Experiences are created through the experience service, so any embedding it stores goes to the
 * same Vectors instance the tools search. Seeded records and queries both embed through
 * WordHashEmbeddings, which puts their cosine scores on one scale.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.AI.Embeddings;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.Abstractions.Semantic;
using ValraVan.Application.DTOs;
using ValraVan.Application.Extensions;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Repositories;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.MCP.Tools.McpTools.Ambient.Queries;
using ValraVan.MCP.Tools.Services;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using ValraVan.Tests.Application;
using static ValraVan.Tests.Application.ExperienceServiceTests;

namespace ValraVan.Tests.MCP.Tools;

/// <summary>The explore, drill and similar queries over the application's experience services, with in-memory ports.</summary>
public class QueryToolTests
{
    /// <summary>
    /// Read once when the class is first used, so every item timestamp is an offset from the same
    /// instant; the stale item is created an hour before it.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;
    private readonly Focuses _focuses = new();
    private readonly Vectors _vectors = new();
    /// <summary>
    /// Provider of a scope created from the built container, so scoped application services
    /// resolve; the tests take the graph service, memory cache and tuning loader from it.
    /// </summary>
    private readonly IServiceProvider _sp;
    private readonly IExperienceService _experiences;

    public QueryToolTests()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDistributedMemoryCache();
        services.AddValraVanApplicationServices();
        // Registered after the application services so that, where both register the same port,
        // these later registrations are the ones resolved. None of the backing classes implements
        // an interface; each is passed to PortFake.Of for the port type named.
        services.AddSingleton(PortFake.Of<IExperienceRepository>(new MemExperiences()));
        services.AddSingleton(PortFake.Of<IVectorStore>(_vectors));
        services.AddSingleton(PortFake.Of<IEmbeddingService>(new WordHashEmbeddings()));
        // The graph store is backed by a plain object with no methods.
        services.AddSingleton(PortFake.Of<IGraphStore>(new object()));
        _sp = services.BuildServiceProvider().CreateScope().ServiceProvider;
        _experiences = _sp.GetRequiredService<IExperienceService>();

        // Seeds focus ops: jwt is nearest at distance 0.1 and runbook at 0.5, while stale has a
        // TTL of 60 but was created an hour earlier. The explore test therefore expects only jwt
        // and runbook, with jwt first.
        _focuses.Json["ops"] = JsonSerializer.Serialize(new FocusData
        {
            FocusKey = "ops", FocusText = "Operations", Status = "active",
            Items =
            [
                new FocusItem { Key = "runbook", Type = "note", Content = "restart redis", Distance = 0.5, CreatedAt = Now, UpdatedAt = Now },
                new FocusItem { Key = "jwt", Type = "finding", Content = "refresh tokens early", Distance = 0.1, CreatedAt = Now, UpdatedAt = Now },
                new FocusItem { Key = "stale", Type = "note", Content = "old", CreatedAt = Now.AddHours(-1), UpdatedAt = Now, Ttl = 60 },
            ],
        }, SafeJson.CamelCase);
        // Hand-written stash JSON holding one evicted item, in the same camel-case shape used to
        // serialize the focus.
        _focuses.Stash["ops"] = """{"items":[{"key":"evicted","type":"note","tags":"x","evictedAt":"2026-01-01T00:00:00Z"}]}""";
        // The record id is digest-1 but its metadata key is ops. Drill finds it by id, while the
        // similar test expects it reported under the key ops.
        _vectors.Upsert("continuum", "digest-1", "redis pool digest", new() { ["key"] = "ops", ["title"] = "Ops digest", ["category"] = "focus_digest" });
    }

    /// <summary>
    /// Creates a trap experience tagged ops and returns its id; Value! assumes the create
    /// succeeded.
    /// </summary>
    private async Task<string> CreateAsync(string title, string problem) =>
        (await _experiences.CreateExperienceWithEmbeddingAsync(new CreateExperienceRequest
        {
            Category = "trap", Title = title, Description = title, Problem = problem, Solution = "documented fix", CreatedBy = "agent-1", Tags = ["ops"],
        })).Value!.Id;

    [Fact]
    public async Task Explore_returns_live_items_nearest_first_with_stash_and_memories()
    {
        // Memories returns one entry but a count of 3, so the test can tell that MemoryCount comes
        // from GetCountAsync and not from the length of the list.
        var tool = new ExploreQueryTool(PortFake.Of<IFocusCoherenceStore>(_focuses), PortFake.Of<IFocusMemoryStore>(new Memories()),
            NullLogger<ExploreQueryTool>.Instance);

        // Depth full is what brings the stash back; the filtered request below uses the default
        // depth and gets a null Stash.
        var full = (await tool.HandleAsync(new ExploreRequest("ops", Depth: "full"))).Value!;
        Assert.Equal(2, full.ItemCount);
        // Nearest first means ascending distance: jwt at 0.1 comes before runbook at 0.5.
        Assert.Equal(new[] { "jwt", "runbook" }, full.Items.Select(i => i.Key));
        Assert.Equal("evicted", Assert.Single(full.Stash).Key);
        Assert.Equal(("remember the pool size", 3), (Assert.Single(full.Memories!).Preview, full.MemoryCount));

        // Type note leaves only runbook, because stale is also a note but has expired.
        var notes = (await tool.HandleAsync(new ExploreRequest("ops", Type: "note"))).Value!;
        Assert.Equal("runbook", Assert.Single(notes.Items).Key);
        Assert.Null(notes.Stash);
        // For an unknown focus key Focuses returns null JSON, and the tool reports not_found.
        Assert.Equal("not_found", (await tool.HandleAsync(new ExploreRequest("nowhere"))).Error!.Code);
    }

    [Fact]
    public async Task Drill_finds_experiences_focus_items_and_continuum_records_by_id()
    {
        var redis = await CreateAsync("Redis pool exhausted", "redis connection pool exhausted under load");
        var tool = new DrillQueryTool(PortFake.Of<IFocusCoherenceStore>(_focuses), _experiences,
            _sp.GetRequiredService<IExperienceGraphService>(), NullLogger<DrillQueryTool>.Instance, PortFake.Of<IVectorStore>(_vectors));

        // A bare experience id resolves through the experience service.
        var experience = (await tool.HandleAsync(new DrillRequest(redis))).Value!;
        Assert.Equal(("experience", "Redis pool exhausted", "trap"), (experience.Source, experience.Title, experience.Category));
        // A slash id is split into a focus key and an item key, and Category reports the focus
        // key, here ops.
        var item = (await tool.HandleAsync(new DrillRequest("ops/jwt"))).Value!;
        Assert.Equal(("focus", "jwt", "ops", "refresh tokens early"), (item.Source, item.Title, item.Category, item.Content));
        // An id that is neither an experience nor a focus path is found as a continuum record,
        // with its title and category taken from the record's metadata.
        var record = (await tool.HandleAsync(new DrillRequest("digest-1"))).Value!;
        Assert.Equal(("continuum", "Ops digest", "focus_digest"), (record.Source, record.Title, record.Category));
        Assert.Equal("not_found", (await tool.HandleAsync(new DrillRequest("nope"))).Error!.Code);
        Assert.Equal("invalid_input", (await tool.HandleAsync(new DrillRequest(" "))).Error!.Code);
    }

    [Fact]
    public async Task Similar_ranks_experiences_and_continuum_and_builds_a_focus_graph_when_asked()
    {
        var redis = await CreateAsync("Redis pool exhausted", "redis connection pool exhausted under load");
        var css = await CreateAsync("Button misaligned", "css flexbox button misaligned on mobile");
        // A real FocusGraphService over the container's memory cache, so the graph built during
        // the focused query can be read back afterwards.
        var graphs = new FocusGraphService(_experiences, _sp.GetRequiredService<IExperienceGraphService>(),
            _sp.GetRequiredService<IMemoryCache>(), NullLogger<FocusGraphService>.Instance);
        var tool = Similar(graphs, new WordHashEmbeddings());

        var plain = (await tool.HandleAsync(new SimilarRequest("redis connection pool"))).Value!;
        // Without a FocusKey the top hit is the redis experience, and no graph is built.
        Assert.Equal(("experience", redis), (plain.Results[0].Source, plain.Results[0].Key));
        // The continuum hit is reported by its metadata key ops, not by its record id.
        Assert.Contains(plain.Results, r => r.Source == "continuum" && r.Key == "ops");
        // The css experience shares no words with the query, and the test expects it to be left
        // out.
        Assert.DoesNotContain(plain.Results, r => r.Key == css);
        Assert.Null(plain.Graph);

        // Adding FocusKey ops relabels the top hit as focus_graph and returns a one-node graph for
        // that focus.
        var focused = (await tool.HandleAsync(new SimilarRequest("redis connection pool", FocusKey: "ops"))).Value!;
        Assert.Equal(("focus_graph", redis), (focused.Results[0].Source, focused.Results[0].Key));
        Assert.Equal(("ops", 1), (focused.Graph.FocusKey, focused.Graph.NodeCount));
        // The graph can still be fetched from the service after the query, which shows the query
        // stored it.
        Assert.NotNull((await graphs.GetGraphAsync("ops")).Value);
    }

    [Fact]
    public async Task Similar_refuses_an_empty_query_and_reports_a_failing_embedding_service()
    {
        // A plain object backs the graph service; neither request in this test names a focus.
        var graphs = PortFake.Of<IFocusGraphService>(new object());
        Assert.Equal("invalid_input", (await Similar(graphs, new WordHashEmbeddings()).HandleAsync(new SimilarRequest(" "))).Error!.Code);
        // BrokenEmbeddings throws HttpRequestException, and the test expects an EmbeddingError
        // result instead of an escaping exception.
        var failed = await Similar(graphs, new BrokenEmbeddings()).HandleAsync(new SimilarRequest("redis"));
        Assert.Equal(ErrorCodes.EmbeddingError, failed.Error!.Code);
    }

    /// <summary>
    /// Builds a tool with a fresh EmbeddingCache on each call, so no cached vector carries over
    /// between tools. embeddings is untyped and goes through PortFake.Of, which lets
    /// BrokenEmbeddings take the place of WordHashEmbeddings.
    /// </summary>
    private SimilarQueryTool Similar(IFocusGraphService graphs, object embeddings) => new(
        PortFake.Of<IFocusCoherenceStore>(_focuses),
        new EmbeddingCacheService(PortFake.Of<IEmbeddingCacheStore>(new EmbeddingCache()), PortFake.Of<IEmbeddingService>(embeddings),
            NullLogger<EmbeddingCacheService>.Instance),
        graphs, _experiences, _sp.GetRequiredService<ISemanticTuningConfigLoader>(), NullLogger<SimilarQueryTool>.Instance,
        PortFake.Of<IVectorStore>(_vectors));

    /// <summary>
    /// Focus store keyed by focus key. A missing key returns null, since the ! only silences the
    /// compiler, and GetMultipleFocusJsonAsync skips keys it lacks instead of throwing.
    /// </summary>
    public sealed class Focuses
    {
        public readonly Dictionary<string, string> Json = new(), Stash = new();
        public Task<string> GetFocusJsonAsync(string key, CancellationToken ct) => Task.FromResult(Json.GetValueOrDefault(key)!);
        public Task<string> GetStashJsonAsync(string key, CancellationToken ct) => Task.FromResult(Stash.GetValueOrDefault(key)!);
        public Task<IReadOnlyList<string>> GetAllFocusKeysAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>(Json.Keys.ToList());
        public Task<IReadOnlyDictionary<string, string>> GetMultipleFocusJsonAsync(IReadOnlyList<string> keys, CancellationToken ct) =>
            Task.FromResult<IReadOnlyDictionary<string, string>>(keys.Where(Json.ContainsKey).ToDictionary(k => k, k => Json[k]));
    }

    public sealed class Memories
    {
        public Task<IReadOnlyList<FocusMemoryEntry>> GetRecentAsync(string focus, int count, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<FocusMemoryEntry>>([new FocusMemoryEntry { Content = "remember the pool size", Category = "ops" }]);
        public Task<int> GetCountAsync(string focus, CancellationToken ct) => Task.FromResult(3);
    }

    /// <summary>Vector collections kept apart by name, searched by cosine.</summary>
    public sealed class Vectors
    {
        /// <summary>
        /// Maps a collection name to record id, then to record.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, VectorRecord>> _collections = new();
        /// <summary>
        /// Creates an empty collection on first access, even from a read, so after a GetAsync or
        /// SearchAsync on an unknown name CollectionExistsAsync returns true.
        /// </summary>
        private Dictionary<string, VectorRecord> In(string c) => _collections.TryGetValue(c, out var d) ? d : _collections[c] = new();

        /// <summary>
        /// Embeds the text synchronously with WordHashEmbeddings, the same scheme registered as the
        /// embedding service, so seeded records score against query vectors on one scale.
        /// </summary>
        public void Upsert(string collection, string id, string text, Dictionary<string, object> metadata) =>
            In(collection)[id] = new VectorRecord { Id = id, Vector = new WordHashEmbeddings().GenerateEmbeddingAsync(text, default).Result, Metadata = metadata };

        public Task<bool> CollectionExistsAsync(string c, CancellationToken ct) => Task.FromResult(_collections.ContainsKey(c));
        public Task CreateCollectionAsync(string c, int dimension, SimilarityMetric metric, CancellationToken ct) { In(c); return Task.CompletedTask; }
        public Task UpsertAsync(string c, VectorRecord r, CancellationToken ct) { In(c)[r.Id] = r; return Task.CompletedTask; }
        public Task<VectorRecord?> GetAsync(string c, string id, CancellationToken ct) => Task.FromResult(In(c).GetValueOrDefault(id));
        public Task DeleteAsync(string c, string id, CancellationToken ct) { In(c).Remove(id); return Task.CompletedTask; }

        /// <summary>
        /// Score is cosine similarity, one minus the distance below. Results under threshold are
        /// dropped, and the rest are sorted highest first and cut to limit.
        /// </summary>
        public Task<IEnumerable<SearchResult>> SearchAsync(string c, float[] query, int limit, double threshold,
            IDictionary<string, object>? filter, CancellationToken ct) =>
            Task.FromResult<IEnumerable<SearchResult>>(In(c).Values
                .Select(p => new SearchResult { Id = p.Id, Score = 1 - VectorMathOf(query, p.Vector), Metadata = p.Metadata })
                .Where(r => r.Score >= threshold).OrderByDescending(r => r.Score).Take(limit).ToList());

        /// <summary>
        /// Cosine distance, looping over a's length, so b must be at least as long. The same
        /// direction gives 0 (score 1), orthogonal vectors give 1 (score 0), and a zero vector on
        /// either side counts as distance 1.
        /// </summary>
        private static double VectorMathOf(float[] a, float[] b)
        {
            double dot = 0, na = 0, nb = 0;
            for (var i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
            return na == 0 || nb == 0 ? 1 : 1 - dot / Math.Sqrt(na * nb);
        }
    }

    /// <summary>
    /// Dictionary-backed embedding cache: a miss returns null, and SetAsync overwrites any earlier
    /// row for the key.
    /// </summary>
    public sealed class EmbeddingCache
    {
        private readonly Dictionary<string, string> _rows = new();
        public Task<string> GetAsync(string key, CancellationToken ct) => Task.FromResult(_rows.GetValueOrDefault(key)!);
        public Task SetAsync(string key, string json, TimeSpan ttl, CancellationToken ct) { _rows[key] = json; return Task.CompletedTask; }
    }

    /// <summary>
    /// Fails every embedding call with HttpRequestException.
    /// </summary>
    public sealed class BrokenEmbeddings
    {
        public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken ct) => throw new HttpRequestException("model server down");
    }
}
