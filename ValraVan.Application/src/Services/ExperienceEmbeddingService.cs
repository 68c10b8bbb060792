using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Resilience;
using ValraVan.Domain.Repositories;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Services;

/// <summary>
/// Non-MediatR service for embedding generation and vector store operations.
/// Handles the embedding pipeline: text → embedding → vector store record.
/// </summary>
public class ExperienceEmbeddingService
{
    private readonly IExperienceRepository _experienceRepository;
    private readonly IVectorStore _vectorStore;
    private readonly ValraVan.AI.Embeddings.IEmbeddingService _embeddingService;
    private readonly IApplicationResiliencePolicy _resiliencePolicy;
    private readonly ILogger<ExperienceEmbeddingService> _logger;
    private const string VectorCollectionName = "experiences";
    public const int DefaultMaxTotal = 1000;

    /// <summary>
    /// Concurrency for the per-vector vectorStore.UpsertAsync and DeleteAsync fan-out
    /// in the batch sweeps. Embedding generation is already amortised across a batch via
    /// embeddingService.GenerateEmbeddingsAsync; the per-row vector store calls run
    /// with this bounded parallelism.
    /// </summary>
    private const int VectorUpsertParallelism = 10;

    public ExperienceEmbeddingService(
        IExperienceRepository experienceRepository,
        IVectorStore vectorStore,
        ValraVan.AI.Embeddings.IEmbeddingService embeddingService,
        IApplicationResiliencePolicy resiliencePolicy,
        ILogger<ExperienceEmbeddingService> logger)
    {
        _experienceRepository = experienceRepository;
        _vectorStore = vectorStore;
        _embeddingService = embeddingService;
        _resiliencePolicy = resiliencePolicy;
        _logger = logger;
    }

    /// <summary>
    /// Generates an embedding for an experience and stores it in the vector store.
    /// </summary>
    public async Task EmbedExperienceAsync(ValraVan.Domain.Aggregates.Experience experience, CancellationToken cancellationToken)
    {
        // Ensure collection exists
        if (!await _vectorStore.CollectionExistsAsync(VectorCollectionName, cancellationToken).ConfigureAwait(false))
        {
            // The collection's dimension is taken from the embedding service, so every vector it
            // produces has to match that length.
            var dimension = _embeddingService.GetEmbeddingDimension();
            await _vectorStore.CreateCollectionAsync(VectorCollectionName, dimension, SimilarityMetric.Cosine, cancellationToken).ConfigureAwait(false);
        }

        var searchableText = experience.GetSearchableText();
        // Only the external calls are wrapped in the resilience policy. The collection check above
        // runs once, outside it.
        var embedding = await _resiliencePolicy.ExecuteAsync(
            async ct => await _embeddingService.GenerateEmbeddingAsync(searchableText, ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var vectorRecord = new VectorRecord
        {
            Id = experience.Id,
            Vector = embedding,
            Metadata = new Dictionary<string, object>
            {
                ["category"] = experience.Category,
                ["title"] = experience.Title,
                ["confidence"] = experience.ConfidenceScore,
                ["usageCount"] = experience.UsageCount,
                ["createdAt"] = experience.CreatedAt.ToString("O")
            }
        };

        // The upsert is keyed by experience.Id, so embedding the same experience again overwrites
        // its vector instead of adding a second one.
        await _resiliencePolicy.ExecuteAsync(
            async ct => await _vectorStore.UpsertAsync(VectorCollectionName, vectorRecord, ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        // The flag is set only in memory here; this method never persists it through the
        // repository.
        experience.MarkAsEmbedded(experience.Id);
    }

    /// <summary>
    /// Re-embeds ALL experiences using batch embedding generation.
    /// Deletes existing vectors first, then paginates through the repository and
    /// generates embeddings in batches for efficiency.
    /// <para>
    /// Strategy:
    ///   - Paginated at the repository so we never load &gt; batchSize entities
    ///     into memory at once.
    ///   - Embeddings for a whole page are generated in one
    ///     embeddingService.GenerateEmbeddingsAsync call.
    ///   - Vector store upserts for the page then run with bounded parallelism
    ///     after all embeddings of the page are computed, rather than one
    ///     upsert per item interleaved with embedding generation.
    /// </para>
    /// </summary>
    public async Task<EmbeddingSweepResult> ReEmbedAllAsync(int batchSize = 50, int maxTotal = 0, int startPage = 1, Action<int, int, int>? progress = null, CancellationToken cancellationToken = default)
    {
        // A maxTotal of zero or less means DefaultMaxTotal (1000), not unlimited.
        var limit = maxTotal > 0 ? maxTotal : DefaultMaxTotal;
        var processed = 0;
        var errors = 0;
        // A startPage below 1 is clamped to 1, which lets a caller resume a stopped sweep from a
        // later page.
        var page = startPage < 1 ? 1 : startPage;

        var totalCount = (int)await _experienceRepository.CountAsync(cancellationToken).ConfigureAwait(false);
        // An empty repository returns before the collection is created or any page is read.
        if (totalCount == 0)
        {
            return EmbeddingSweepResult.Empty;
        }

        // Ensure collection exists upfront — avoids repeated checks inside the loop
        await EnsureCollectionExistsAsync(cancellationToken).ConfigureAwait(false);

        // Errors count toward the limit, so repeated failures cannot keep the sweep running past
        // maxTotal rows.
        while (processed + errors < limit)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var pageResult = await _experienceRepository.GetPagedAsync(page, batchSize, cancellationToken).ConfigureAwait(false);
            if (!pageResult.Items.Any())
            {
                break;
            }

            var batchList = pageResult.Items.ToList();

            try
            {
                // Delete existing vectors before re-embedding (embedding must be regenerated with current model), with bounded parallelism.
                var existingVectorIds = batchList
                    .Where(e => e.IsEmbedded && e.EmbeddingId != null)
                    .Select(e => e.EmbeddingId!)
                    .ToList();

                if (existingVectorIds.Count > 0)
                {
                    // Old vectors for this page are removed before new embeddings are requested.
                    // If the embed call then fails, those rows have no vector until a later sweep.
                    await Parallel.ForEachAsync(existingVectorIds,
                        new ParallelOptions { MaxDegreeOfParallelism = VectorUpsertParallelism, CancellationToken = cancellationToken },
                        async (embeddingId, ct) =>
                        {
                            await _vectorStore.DeleteAsync(VectorCollectionName, embeddingId, ct).ConfigureAwait(false);
                        }).ConfigureAwait(false);
                }

                // Generate embeddings for the whole batch.
                var searchableTexts = batchList
                    .Select(e => e.GetSearchableText())
                    .ToList();
                // Wrap the embed call in the standard resilience policy.
                var embeddings = await _resiliencePolicy.ExecuteAsync(
                    async ct => await _embeddingService.GenerateEmbeddingsAsync(searchableTexts, ct).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);

                // Pair each experience with its embedding by index so an upsert error can be logged against a specific experience.
                var pairs = batchList.Zip(embeddings).ToList();
                var (batchProcessed, batchErrors) = await EmbedBatchAsync(pairs, cancellationToken).ConfigureAwait(false);
                processed += batchProcessed;
                errors += batchErrors;

                // Progress reports rows processed so far against the full repository count, not
                // against the limit.
                progress?.Invoke(processed, totalCount, errors);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process re-embed batch (page {Page})", page);
                // The whole page is counted as failed even when some deletes already ran, and the
                // loop still moves on to the next page.
                errors += batchList.Count;
                progress?.Invoke(processed, totalCount, errors);
            }

            page++;
        }

        // The figure assumes every page read so far was full. Example: batchSize 50, loop left
        // with page 5 means 200 rows read; with 230 rows in total, remaining is 30 and page 5 is
        // returned as the page to resume from.
        var processedSoFar = (page - 1) * batchSize;
        var remaining = Math.Max(0, totalCount - processedSoFar);
        return new EmbeddingSweepResult(processed, errors, Remaining: remaining,
            ResumeFromPage: remaining > 0 ? page : null);
    }

    /// <summary>
    /// Embeds experiences that don't have embeddings yet (backfill).
    /// More efficient than re-embedding all — only processes unembedded records.
    /// <para>
    /// Pulls the unembedded set via the repository's unembedded filter
    /// instead of fetching everything.
    /// </para>
    /// <para>
    /// Rows embedded by an iteration drop out of the unembedded set, so the
    /// pager keeps reading the same page while work succeeds. When an
    /// iteration embeds nothing and only reports errors, the page advances
    /// so a permanently failing record does not stall the sweep.
    /// </para>
    /// </summary>
    public async Task<EmbeddingSweepResult> EmbedUnembeddedAsync(int batchSize = 50, int maxTotal = 0, Action<int, int, int>? progress = null, CancellationToken cancellationToken = default)
    {
        var unembeddedCount = await _experienceRepository.CountUnembeddedAsync(cancellationToken).ConfigureAwait(false);
        var limit = maxTotal > 0 ? maxTotal : DefaultMaxTotal;
        // The quota is the smaller of the unembedded count and the limit. Example: 3000 unembedded
        // with the default limit gives 1000.
        var totalToProcess = Math.Min((int)unembeddedCount, limit);

        if (totalToProcess == 0)
        {
            // Remaining carries the unembedded count even when nothing was processed, for example when
            // the limit is zero or there are no rows to embed.
            return new EmbeddingSweepResult(0, 0, Remaining: (int)unembeddedCount, ResumeFromPage: null);
        }

        await EnsureCollectionExistsAsync(cancellationToken).ConfigureAwait(false);

        var processed = 0;
        var errors = 0;
        var page = 1;

        // Both successes and errors count toward the quota, so a sweep whose rows keep failing
        // still ends once the quota is used up.
        while (processed + errors < totalToProcess)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Snapshots taken before this pass so the forward-progress check below can tell
            // whether this pass, and not an earlier one, made progress.
            var iterationProcessedBefore = processed;
            var iterationErrorsBefore = errors;

            var remaining = totalToProcess - processed - errors;
            // The last page is shrunk to the remaining quota, so the sweep never reads more rows
            // than it may count. Example: totalToProcess 120, batchSize 50, 100 counted so far
            // gives a page size of 20.
            var pageSize = Math.Min(batchSize, remaining);

            var pageResult = await _experienceRepository.GetPagedUnembeddedAsync(page, pageSize, cancellationToken).ConfigureAwait(false);
            var batchList = pageResult.Items.ToList();
            // An empty page ends the sweep early, even if the quota has not been reached.
            if (batchList.Count == 0)
            {
                break;
            }

            try
            {
                var searchableTexts = batchList.Select(e => e.GetSearchableText()).ToList();
                // Wrap the embed call in the resilience policy.
                var embeddings = await _resiliencePolicy.ExecuteAsync(
                    async ct => await _embeddingService.GenerateEmbeddingsAsync(searchableTexts, ct).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false);

                var pairs = batchList.Zip(embeddings).ToList();
                var (batchProcessed, batchErrors) = await EmbedBatchAsync(pairs, cancellationToken).ConfigureAwait(false);
                processed += batchProcessed;
                errors += batchErrors;

                progress?.Invoke(processed, totalToProcess, errors);
                _logger.LogInformation(
                    "Embed backfill: {Processed}/{Total} embedded ({Errors} errors), page {Page}",
                    processed, totalToProcess, errors, page);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process embed batch (page {Page})", page);

                // Count every row in the batch as an error so the operator sees
                // the failure in totalErrors.
                errors += batchList.Count;
                progress?.Invoke(processed, totalToProcess, errors);
            }

            // Forward-progress guarantee: if this iteration processed nothing
            // and only reported new errors, the same rows would come back on
            // this page — advance one page to skip past them.
            if (processed - iterationProcessedBefore == 0 && errors > iterationErrorsBefore)
            {
                page++;
            }
        }

        // Read the actual leftover count instead of guessing.
        var leftover = (int)await _experienceRepository.CountUnembeddedAsync(cancellationToken).ConfigureAwait(false);
        return new EmbeddingSweepResult(processed, errors, Remaining: leftover, ResumeFromPage: null);
    }

    /// <summary>
    /// Upserts vectors with bounded parallelism, then persists per-item results sequentially.
    /// Each pair carries the experience entity alongside its embedding so parallel execution
    /// keeps the (experience, vector) link; vector-store errors are counted per item instead
    /// of failing the whole batch.
    /// <para>
    /// Two phases:
    ///   1. <b>Parallel upsert phase.</b> Each pair runs concurrently up to
    ///      <see cref="VectorUpsertParallelism"/>; successful upserts add the experience
    ///      to a lock-guarded list of upserted experiences.
    ///   2. <b>Sequential persist phase.</b> Each upserted experience is marked as embedded
    ///      and its flag persisted through <see cref="PersistEmbeddedFlagAsync"/>.
    /// </para>
    /// </summary>
    private async Task<(int Processed, int Errors)> EmbedBatchAsync(
        List<(ValraVan.Domain.Aggregates.Experience Experience, float[] Vector)> pairs,
        CancellationToken cancellationToken)
    {
        var errors = 0;
        // Phase 1 only records which experiences were upserted. Entity changes and repository
        // writes are kept to the sequential phase below, so no experience instance is mutated from
        // several threads.
        var upserted = new List<ValraVan.Domain.Aggregates.Experience>(pairs.Count);
        var upsertedGate = new System.Threading.Lock();

        // Phase 1 — parallel upsert. No entity writes; just collects the upserted experiences for the sequential persist phase below.
        await Parallel.ForEachAsync(
            pairs,
            new ParallelOptions { MaxDegreeOfParallelism = VectorUpsertParallelism, CancellationToken = cancellationToken },
            async (pair, ct) =>
            {
                var (experience, vector) = pair;
                try
                {
                    var vectorRecord = new VectorRecord
                    {
                        Id = experience.Id,
                        Vector = vector,
                        Metadata = new Dictionary<string, object>
                        {
                            ["category"] = experience.Category,
                            ["title"] = experience.Title,
                            ["confidence"] = experience.ConfidenceScore,
                            ["usageCount"] = experience.UsageCount,
                            ["createdAt"] = experience.CreatedAt.ToString("O")
                        }
                    };

                    await _vectorStore.UpsertAsync(VectorCollectionName, vectorRecord, ct).ConfigureAwait(false);
                    // List&lt;T&gt; is not thread-safe, so additions from the parallel workers are
                    // serialised under the lock.
                    lock (upsertedGate)
                    {
                        upserted.Add(experience);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to upsert vector for experience {ExperienceId}", experience.Id);
                    // The counter is shared by the parallel workers, so it is incremented
                    // atomically. The later errors++ runs after Parallel.ForEachAsync has
                    // completed, so it needs no lock.
                    System.Threading.Interlocked.Increment(ref errors);
                }
            }).ConfigureAwait(false);

        // Phase 2 — sequential persist. MarkAsEmbedded once per item, then persist the flag through PersistEmbeddedFlagAsync, which retries on concurrent writes to the same experience.
        var processed = 0;
        foreach (var experience in upserted)
        {
            // Cancellation is checked between items, so rows already persisted stay persisted and
            // the rest are left for a later sweep.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The in-memory instance is marked first. PersistEmbeddedFlagAsync may then
                // replace it with a fresh copy from the repository on a concurrency retry.
                experience.MarkAsEmbedded(experience.Id);
                await PersistEmbeddedFlagAsync(experience, cancellationToken).ConfigureAwait(false);
                processed++;
            }
            catch (Exception persistEx)
            {
                // The vector is already upserted; log and count the persist failure so the caller sees it.
                _logger.LogWarning(persistEx,
                    "Failed to persist embedded flag for experience {ExperienceId} — the vector is upserted, so the next sweep only needs to re-mark it", experience.Id);
                // A persist failure counts as an error even though the vector was stored, so
                // processed plus errors still equals the number of pairs.
                errors++;
            }
        }

        return (processed, errors);
    }

    /// <summary>
    /// Persists an experience's just-set <c>EmbeddingId</c> + <c>IsEmbedded</c>
    /// flag through the shared <see cref="ConcurrencyRetry"/> helper instead of a bare
    /// <c>UpdateAsync</c>. The refetcher pulls the fresh instance; the mutation bails
    /// (returns false) when a concurrent writer already flipped <c>IsEmbedded</c>, and
    /// otherwise re-fires <c>MarkAsEmbedded</c> against the fresh row before the update
    /// is retried.
    /// </summary>
    internal Task<bool> PersistEmbeddedFlagAsync(ValraVan.Domain.Aggregates.Experience experience, CancellationToken cancellationToken)
    {
        // At most 4 attempts; each retry refetches the row by Id before applying the change again.
        return ConcurrencyRetry.ExecuteAsync(
            experience,
            ct => _experienceRepository.GetByIdAsync(experience.Id, ct),
            fresh =>
            {
                // Returning false stops the retry when another writer has already set the flag on
                // the fresh row, so the update is not applied twice.
                if (fresh.IsEmbedded) return false;
                // The mark is applied again to the refetched instance, because the changes made to
                // the stale copy do not carry over to it.
                fresh.MarkAsEmbedded(fresh.Id);
                return true;
            },
            (e, ct) => _experienceRepository.UpdateAsync(e, ct),
            cancellationToken,
            maxAttempts: 4,
            logger: _logger,
            subject: "Experience " + experience.Id + " embedded-flag");
    }

    /// <summary>
    /// Runs once per sweep before the loop, so batches do not each check whether the collection
    /// exists.
    /// </summary>
    private async Task EnsureCollectionExistsAsync(CancellationToken cancellationToken)
    {
        if (!await _vectorStore.CollectionExistsAsync(VectorCollectionName, cancellationToken).ConfigureAwait(false))
        {
            var dimension = _embeddingService.GetEmbeddingDimension();
            await _vectorStore.CreateCollectionAsync(VectorCollectionName, dimension, SimilarityMetric.Cosine, cancellationToken).ConfigureAwait(false);
        }
    }
}
