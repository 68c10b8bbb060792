/*
 * Stores plugin drafts in Redis as JSON strings keyed by draft id, plus a per-tenant sorted set of
 * draft ids scored by scaffold-time ticks. SaveAsync writes both in one batch, and
 * ListByTenantAsync reads ids from highest score to lowest, then fetches all drafts in one
 * multi-key get. UpdateReviewAsync reads a draft, copies it with the review fields set and saves
 * it again through SaveAsync.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Application.Abstractions.Plugins;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Plugins;

/// <summary>
/// Redis-backed <see cref="IPluginDraftStore"/>. Two key namespaces:
/// <c>plugin:draft:{draftId}</c> stores the serialized <see cref="PluginDraft"/>
/// JSON; <c>plugin:draft:byTenant:{tenantId}</c> is a sorted set ordered by
/// <see cref="PluginDraft.ScaffoldedAt"/> ticks so the admin UI gets pending-review
/// drafts newest-first without a table scan.
/// </summary>
public sealed class RedisPluginDraftStore : IPluginDraftStore
{
    private const string DraftPrefix = "plugin:draft:";
    private const string TenantPrefix = "plugin:draft:byTenant:";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IDatabase _db;

    public RedisPluginDraftStore(IConnectionMultiplexer redis)
    {
        _db = redis.GetDatabase();
    }

    public async Task SaveAsync(
        PluginDraft draft,
        CancellationToken ct = default)
    {
        var payload = JsonSerializer.Serialize(draft, Json);
        // A batch sends both commands together without a transaction, so one can succeed while the
        // other fails; awaiting both surfaces either failure.
        var batch = _db.CreateBatch();

        var setTask = batch.StringSetAsync(DraftKey(draft.DraftId), payload);
        // Re-saving an id already in the set only updates its score, so updates never add
        // duplicate index entries.
        var indexTask = batch.SortedSetAddAsync(
            TenantKey(draft.TenantId),
            draft.DraftId,
            draft.ScaffoldedAt.Ticks);

        batch.Execute();
        await Task.WhenAll(setTask, indexTask);
    }

    public async Task<PluginDraft?> GetAsync(
        string draftId,
        CancellationToken ct = default)
    {
        var raw = await _db.StringGetAsync(DraftKey(draftId));
        return raw.IsNullOrEmpty
            ? null
            : JsonSerializer.Deserialize<PluginDraft>((string)raw!, Json);
    }

    public async Task<IReadOnlyList<PluginDraft>> ListByTenantAsync(
        string tenantId,
        CancellationToken ct = default)
    {
        var ids = await _db.SortedSetRangeByRankAsync(
            TenantKey(tenantId),
            order: Order.Descending);

        if (ids.Length == 0)
            return Array.Empty<PluginDraft>();

        // Ids whose draft key no longer exists come back as null values and are skipped below, so
        // the list can be shorter than the index.
        var keys = ids.Where(i => !i.IsNullOrEmpty)
                      .Select(i => (RedisKey)DraftKey((string)i!))
                      .ToArray();

        var values = await _db.StringGetAsync(keys);
        var result = new List<PluginDraft>(values.Length);
        foreach (var val in values)
        {
            if (val.IsNullOrEmpty) continue;
            var draft = JsonSerializer.Deserialize<PluginDraft>((string)val!, Json);
            if (draft is not null) result.Add(draft);
        }
        return result;
    }

    public async Task UpdateReviewAsync(
        string draftId,
        PluginDraftStatus status,
        string reviewedBy,
        string note,
        CancellationToken ct = default)
    {
        var draft = await GetAsync(draftId, ct);
        // Unknown draft ids are ignored without error.
        if (draft is null) return;

        // The copy keeps ScaffoldedAt, so the re-save leaves the draft's position in the tenant
        // list unchanged; ReviewedAt uses server UTC time.
        var updated = draft with
        {
            Status = status,
            ReviewedBy = reviewedBy,
            ReviewedAt = DateTime.UtcNow,
            ReviewNote = note,
        };

        await SaveAsync(updated, ct);
    }

    private static string DraftKey(string id) => DraftPrefix + id;
    private static string TenantKey(string tenantId) => TenantPrefix + tenantId;
}
