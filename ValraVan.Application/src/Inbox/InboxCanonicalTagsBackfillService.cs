/*
 * Walks every inbox row of one tenant in pages, passes each row's stored content through the
 * classification service and writes any tags it returns back to that single row. Counters are kept
 * across all pages, logged at the end and returned, so a caller can see how many rows were
 * reached, changed or left behind by an error.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Taxonomy.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Re-classifies existing inbox rows in pages; per-row failures are logged and counted.
/// </summary>
public sealed class InboxCanonicalTagsBackfillService
{
    private const int PageSize = 500;

    private readonly IInboxService _store;
    private readonly IInboxClassificationService _classification;
    private readonly ILogger<InboxCanonicalTagsBackfillService> _logger;

    public InboxCanonicalTagsBackfillService(
        IInboxService store,
        IInboxClassificationService classification,
        ILogger<InboxCanonicalTagsBackfillService> logger)
    {
        _store = store;
        _classification = classification;
        _logger = logger;
    }

    public async Task<BackfillResult> RunAsync(string tenantId, CancellationToken ct)
    {
        int inspected = 0;
        int tagged = 0;
        int failed = 0;

        await foreach (IReadOnlyList<InboxItem> page in _store.StreamByTenantAsync(tenantId, PageSize, ct).ConfigureAwait(false))
        {
            foreach (InboxItem item in page)
            {
                inspected++;
                // Rows without content still count as inspected but are neither tagged nor failed.
                if (item.ContentJson is null) continue;
                try
                {
                    IReadOnlyList<string> tags = _classification.Classify(item.Source, item.ContentJson);
                    // An empty result writes nothing, so any tags already on the row stay as they
                    // were.
                    if (tags.Count == 0) continue;
                    // Each row is written as a one-element batch; an Id that is not a GUID makes
                    // Guid.Parse throw, which the catch below counts as a failure.
                    await _store.BulkUpdateCanonicalTagsAsync(
                        [(Guid.Parse(item.Id), tags.ToArray())], ct).ConfigureAwait(false);
                    tagged++;
                }
                catch (Exception ex)
                {
                    failed++;
                    _logger.LogWarning(ex,
                        "Inbox classification backfill failed for {AggregateKey} (source {Source})",
                        item.AggregateKey, item.Source);
                }
            }
        }

        _logger.LogInformation(
            "Inbox canonical_tags backfill complete: inspected={Inspected} tagged={Tagged} failed={Failed}",
            inspected, tagged, failed);

        return new BackfillResult(inspected, tagged, failed);
    }

    public sealed record BackfillResult(int Inspected, int Tagged, int Failed);
}
