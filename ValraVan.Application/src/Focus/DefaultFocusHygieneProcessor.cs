using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.AI.Embeddings;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Focus;

/// <summary>
/// Detects coherent topic clusters accumulating in a user's default workspace
/// (the <c>_default</c> focus) and surfaces them as consent-gated promote-to-focus
/// suggestions (Option-D inbox delivery). Detect-and-propose only; the user owns the
/// decision.
/// </summary>
/// <remarks>
/// <para>
/// A default workspace typically carries no topic metadata (categories are often blank),
/// so per-user context is recovered structurally: embed the default workspace's recent
/// entries as text and cluster by similarity (<see cref="DefaultFocusClusterer"/>).
/// </para>
/// <para>
/// Each proposal emitted via <see cref="IInboxProducer"/> is idempotent across runs
/// (dedup by a membership-derived <c>CorrelationId</c>) and respects per-user dismissal
/// memory in <see cref="IDefaultFocusHygieneIgnoreStore"/>.
/// </para>
/// </remarks>
public sealed class DefaultFocusHygieneProcessor
{
    /// <summary>Inbox content-type discriminator for suggestions this processor emits.</summary>
    public const string SuggestionContentType = "focus.promotion_suggestion";

    private readonly IDefaultFocusProvider _provider;
    private readonly IFocusMemoryStore _memoryStore;
    private readonly IEmbeddingService _embeddings;
    private readonly IDefaultFocusHygieneIgnoreStore _ignoreStore;
    private readonly IInboxProducer _inbox;
    private readonly ILogger<DefaultFocusHygieneProcessor> _logger;

    public DefaultFocusHygieneProcessor(
        IDefaultFocusProvider provider,
        IFocusMemoryStore memoryStore,
        IEmbeddingService embeddings,
        IDefaultFocusHygieneIgnoreStore ignoreStore,
        IInboxProducer inbox,
        ILogger<DefaultFocusHygieneProcessor> logger)
    {
        _provider = provider;
        _memoryStore = memoryStore;
        _embeddings = embeddings;
        _ignoreStore = ignoreStore;
        _inbox = inbox;
        _logger = logger;
    }

    /// <summary>
    /// Runs hygiene for one <paramref name="owner"/> — analyse their default workspace,
    /// propose each coherent cluster not already proposed/ignored. Returns the number of
    /// new suggestions emitted. Isolating per-owner (rather than one pass over every
    /// storage scope) is what lets each suggestion's inbox row carry the right owner.
    /// </summary>
    public async Task<int> ProcessOwnerAsync(
        string tenantId,
        DefaultFocusOwner owner,
        DefaultFocusHygieneOptions opts,
        DateTime nowUtc,
        CancellationToken ct)
    {
        var scope = ScopeContext.FromAuthenticated(owner.UserId, tenantId, owner.Email);
        var storageScope = _provider.GetStorageSlug(scope);

        // Bounded window of the default workspace, newest first.
        var recent = await _memoryStore.GetRecentAsync(storageScope, opts.MaxScanPerUser, ct)
            .ConfigureAwait(false);
        // The lookback is applied after the fetch, so at most MaxScanPerUser of the newest entries
        // are considered even when more fall inside the window.
        var cutoff = nowUtc.AddHours(-opts.LookbackHours);
        var window = recent
            .Where(m => m.CreatedAt >= cutoff && !string.IsNullOrWhiteSpace(m.Content))
            .ToList();
        // With too few items no cluster can reach the minimum size, so embedding is skipped
        // entirely.
        if (window.Count < opts.MinClusterSize) return 0;

        // Embed the window as text (this is how a category-less workspace exposes its topics).
        List<float[]> vectors;
        try
        {
            // Any embedding failure other than cancellation only skips this owner, so one user
            // cannot stop the daily pass for the others.
            vectors = await _embeddings.GenerateEmbeddingsAsync(window.Select(m => m.Content).ToList(), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "DefaultFocusHygiene: embedding failed for user {User}; skipping", owner.UserId);
            return 0;
        }

        var points = new List<DefaultFocusClusterer.Point>(window.Count);
        for (var i = 0; i < window.Count; i++)
        {
            // If the service returns fewer vectors than inputs, the extra items get no embedding
            // and become singletons instead of causing an index error.
            var v = i < vectors.Count ? vectors[i] : null;
            points.Add(new DefaultFocusClusterer.Point(
                window[i].Id, v is { Length: > 0 } ? v : Array.Empty<float>()));
        }
        // ToDictionary throws on duplicate ids.
        var byId = window.ToDictionary(m => m.Id);

        var clusters = DefaultFocusClusterer.Cluster(points, opts.SimilarityThreshold);
        var emitted = 0;
        foreach (var cluster in clusters)
        {
            if (cluster.Count < opts.MinClusterSize) continue;

            // The signature is derived only from the membership, so the same cluster found on a
            // later run produces the same key.
            var signature = Signature(cluster);
            if (await _ignoreStore.IsIgnoredAsync(tenantId, owner.StorageUserKey, signature, ct)
                    .ConfigureAwait(false))
            {
                continue;
            }
            // An existing inbox row with this correlation means the cluster was already proposed,
            // so it is not emitted again.
            if (await _inbox.FindByCorrelationAsync(tenantId, signature, SuggestionContentType, ct)
                    .ConfigureAwait(false) is not null)
            {
                continue;
            }

            var members = cluster.Select(id => byId[id]).ToList();
            await _inbox.EmitAsync(scope, BuildDraft(members, signature), ct).ConfigureAwait(false);
            emitted++;
            _logger.LogInformation(
                "DefaultFocusHygiene: proposed promotion of {Count} items (sig {Sig}) to user {User} in tenant {Tenant}",
                cluster.Count, signature, owner.UserId, tenantId);
        }

        return emitted;
    }

    private static InboxItemDraft BuildDraft(List<Abstractions.Models.FocusMemoryEntry> members, string signature)
    {
        var name = SuggestName(members);
        // At most five members are sampled, each cut to 160 characters, which keeps the payload
        // small for large clusters.
        var sample = members.Take(5).Select(m => Trim(m.Content, 160)).ToList();

        var contentJson = JsonSerializer.Serialize(new
        {
            suggestName = name,
            signature,
            memberCount = members.Count,
            memberIds = members.Select(m => m.Id).ToList(),
            sampleContents = sample
        });

        return new InboxItemDraft
        {
            Title = $"Promote {members.Count} related items to a focus?",
            Summary =
                $"Your default workspace has {members.Count} related items — promote them to a focus named “{name}”?",
            ContentType = SuggestionContentType,
            ContentJson = contentJson,
            Priority = "low",
            Source = "hygiene",
            SourceId = signature,
            Category = "focus-hygiene",
            CorrelationId = signature,
            SuggestedAction = "Promote to a new focus, attach to an existing one, or ignore (1d / 7d / forever).",
            Tags = new[] { "focus-hygiene", "suggestion" }
        };
    }

    /// <summary>
    /// Suggested focus-name: the most common non-blank category if the cluster carries one,
    /// else a trimmed snippet of the most recent member.
    /// </summary>
    private static string SuggestName(IReadOnlyList<Abstractions.Models.FocusMemoryEntry> members)
    {
        var byCategory = members
            .Where(m => !string.IsNullOrWhiteSpace(m.Category))
            .GroupBy(m => m.Category!)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault();
        // When two categories have the same count, the one that appears first in the members'
        // order is chosen.
        if (byCategory is not null && !string.IsNullOrWhiteSpace(byCategory.Key))
        {
            return byCategory.Key;
        }

        // The fallback name is the first line or sentence of the newest member, cut to 48
        // characters.
        return Trim(members.OrderByDescending(m => m.CreatedAt).First().Content.Split('\n', '.')[0].Trim(), 48);
    }

    /// <summary>
    /// This cuts by UTF-16 length and then adds an ellipsis, so the result can be up to max+1
    /// characters.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + "…";

    /// <summary>Stable, order-independent signature for a cluster (hex SHA-256 prefix).</summary>
    private static string Signature(IReadOnlyList<string> memberIds)
    {
        // Ordinal sorting makes the signature independent of cluster order and of culture. The "|"
        // separator keeps different id sets from joining into the same text.
        var joined = string.Join("|", memberIds.OrderBy(x => x, StringComparer.Ordinal));
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(joined));
        // Sixteen hex characters are 64 bits of the hash, behind a prefix.
        return "hygiene-" + Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }
}
