using System.Text.Json;
using ValraVan.AI.Embeddings;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// The host's <see cref="IPluginKnowledgeStore"/>: each finding is one record in the program's
/// vector store (SQLite in Standalone), embedded from its text so recall ranks by meaning. A record
/// is filed under the caller and the plugin of the call being served (<see cref="PluginCallScope"/>):
/// a user recalls, reads and forgets only their own findings, and the recall category is the name
/// of the plugin that saved them.
/// </summary>
public sealed class VectorPluginKnowledgeStore(IVectorStore vectors, IEmbeddingService embeddings) : IPluginKnowledgeStore
{
    private const string Collection = "plugin_knowledge";
    private bool _collectionReady;

    public async Task<string> RememberAsync(PluginFinding finding, CancellationToken ct = default)
    {
        var (plugin, owner) = Caller();
        await EnsureCollectionAsync(ct);
        // An id that is not one of the caller's findings is never overwritten: the finding is new.
        var id = finding.Id is { } known && await GetAsync(known, ct) is not null ? known : Guid.NewGuid().ToString();
        finding.Id = id;
        var text = string.Join("\n", new[] { finding.Name, finding.Purpose, finding.Sql, finding.Context }
            .Concat(finding.Tags ?? []).Where(s => !string.IsNullOrWhiteSpace(s)));
        await vectors.UpsertAsync(Collection, new VectorRecord
        {
            Id = id,
            Vector = await embeddings.GenerateEmbeddingAsync(text, ct),
            Metadata = new Dictionary<string, object>
            {
                ["owner"] = owner,
                ["category"] = plugin,
                ["finding"] = JsonSerializer.Serialize(finding, SafeJson.CamelCase),
            },
        }, ct);
        return id;
    }

    /// <summary>An empty query or "*" lists the caller's findings in store order.</summary>
    public async Task<IReadOnlyList<PluginFinding>> RecallAsync(
        string query, int limit = 10, string? category = null, CancellationToken ct = default)
    {
        var (_, owner) = Caller();
        await EnsureCollectionAsync(ct);
        var filter = new Dictionary<string, object> { ["owner"] = owner };
        if (category is not null) filter["category"] = category;

        var found = new List<PluginFinding>();
        if (string.IsNullOrWhiteSpace(query) || query == "*")
        {
            await foreach (var record in vectors.ScrollAsync(Collection, Math.Max(limit, 1), filter, ct))
            {
                if (found.Count >= limit) break;
                found.Add(Read(record));
            }
            return found;
        }

        var vector = await embeddings.GenerateEmbeddingAsync(query, ct);
        foreach (var hit in await vectors.SearchAsync(Collection, vector, limit, filter: filter, cancellationToken: ct))
            found.Add(Read(hit.Record ?? new VectorRecord { Id = hit.Id, Metadata = hit.Metadata }));
        return found;
    }

    public async Task<PluginFinding?> GetAsync(string id, CancellationToken ct = default)
    {
        var (_, owner) = Caller();
        await EnsureCollectionAsync(ct);
        var record = await vectors.GetAsync(Collection, id, ct);
        return record is not null && Text(record.Metadata, "owner") == owner ? Read(record) : null;
    }

    public async Task ForgetAsync(string id, CancellationToken ct = default)
    {
        if (await GetAsync(id, ct) is not null)
            await vectors.DeleteAsync(Collection, id, ct);
    }

    /// <summary>
    /// Adds the target to the source's related ids. A finding holds related ids only, so the
    /// relationship's name is not kept.
    /// </summary>
    public async Task RelateAsync(string sourceId, string targetId, string relationship, CancellationToken ct = default)
    {
        var source = await GetAsync(sourceId, ct)
                     ?? throw new KeyNotFoundException($"Finding '{sourceId}' not found.");
        if (source.Related?.Contains(targetId) == true) return;
        source.Related = [.. source.Related ?? [], targetId];
        await RememberAsync(source, ct);
    }

    /// <summary>The plugin and owner key of the call being served; the store is used only inside one.</summary>
    private static (string Plugin, string Owner) Caller()
    {
        var (plugin, context) = PluginCallScope.Current
            ?? throw new InvalidOperationException("The knowledge store is used only within a plugin call.");
        return (plugin, context.TenantId + "/" + context.StorageUserKey);
    }

    private async Task EnsureCollectionAsync(CancellationToken ct)
    {
        if (_collectionReady) return;
        if (!await vectors.CollectionExistsAsync(Collection, ct))
            await vectors.CreateCollectionAsync(Collection, embeddings.GetEmbeddingDimension(), cancellationToken: ct);
        _collectionReady = true;
    }

    private static PluginFinding Read(VectorRecord record)
    {
        var finding = JsonSerializer.Deserialize<PluginFinding>(Text(record.Metadata, "finding") ?? "{}", SafeJson.CamelCase)!;
        finding.Id = record.Id;
        return finding;
    }

    private static string? Text(IDictionary<string, object> metadata, string key) =>
        metadata.TryGetValue(key, out var value)
            ? value is JsonElement { ValueKind: JsonValueKind.String } e ? e.GetString() : value?.ToString()
            : null;
}
