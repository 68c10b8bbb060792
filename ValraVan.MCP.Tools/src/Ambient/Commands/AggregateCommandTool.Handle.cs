/*
 * Turns a named focus into a committed digest. After the input checks it takes an optional focus
 * lock, loads the focus JSON and builds a text digest from the focus text and truncated items.
 * When a vector store exists it embeds the digest and indexes it in the continuum collection. It
 * then marks the focus committed, saves it and, when an audit store exists, appends an audit
 * entry. Any exception along the way becomes an aggregate_error failure carrying a sanitized
 * message.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public partial class AggregateCommandTool
{
    /// <summary>
    /// Vector collection that holds focus digests; it is created on first use with the dimension of
    /// that first digest vector.
    /// </summary>
    private const string ContinuumCollection = "continuum";

    /// <summary>
    /// Summarises the focus's live items into one digest and commits it to the long-term
    /// continuum: the digest is embedded and indexed there, and the focus is marked committed.
    /// </summary>
    public async Task<Result<AggregateResponse>> HandleAsync(AggregateRequest request, CancellationToken cancellationToken = default)
    {
        // Both checks run before locking and loading, so a malformed or default focus is refused
        // without touching storage.
        if (!FocusKeyValidator.IsValid(request.Focus))
            return Result<AggregateResponse>.Failure(new Error("invalid_input", FocusKeyValidator.ErrorMessage));
        if (_defaultFocusPolicy.IsDefault(request.Focus))
            return Result<AggregateResponse>.Failure(new Error("aggregate_invalid", $"Cannot aggregate the default focus '{request.Focus}'. Use an explicit named focus."));

        var sw = Stopwatch.StartNew();
        try
        {
            // With no lock manager focusLock is null, which await using accepts; a lock that is
            // acquired is released when the method returns, on success or failure.
            await using var focusLock = _lockManager is null
                ? null
                : await _lockManager.TryAcquireAsync($"focus:{request.Focus}", TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);

            var json = await _coherenceStore.GetFocusJsonAsync(request.Focus, cancellationToken).ConfigureAwait(false);
            // A missing or empty JSON document and a JSON null all end as not_found below.
            var focusData = string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<FocusData>(json, SafeJson.CamelCase);
            if (focusData is null)
                return Result<AggregateResponse>.Failure(new Error("not_found", $"Focus '{request.Focus}' not found"));

            var items = focusData.Items ?? new List<FocusItem>();
            // The digest opens with the focus text, or the focus name when that text is blank,
            // then one line per item. For example, text "Q3 plan" with items a and b gives "Q3
            // plan\n- a: …\n- b: …", each content cut to 200 characters.
            var digest = new StringBuilder(string.IsNullOrWhiteSpace(focusData.FocusText) ? request.Focus : focusData.FocusText);
            foreach (var item in items)
                digest.Append("\n- ").Append(item.Key).Append(": ").Append(Truncate(item.Content, 200));
            var digestText = digest.ToString();
            // A new GUID names the digest whether or not it gets indexed, and it is stored as the
            // focus's SnapshotId.
            var digestId = Guid.NewGuid().ToString();

            if (_vectorStore is not null)
            {
                var embedding = await _embeddingCache.GetOrComputeEmbeddingAsync(digestText, cancellationToken).ConfigureAwait(false);
                // A failed embedding or an empty vector skips indexing but not the commit below,
                // so a focus can be committed with no continuum entry.
                if (embedding.IsSuccess && embedding.Value is { Length: > 0 } vector)
                {
                    if (!await _vectorStore.CollectionExistsAsync(ContinuumCollection, cancellationToken).ConfigureAwait(false))
                        await _vectorStore.CreateCollectionAsync(ContinuumCollection, vector.Length, cancellationToken: cancellationToken).ConfigureAwait(false);
                    // The title uses at most 120 characters of the focus text and falls back to
                    // the focus name when Truncate yields null; the preview keeps the first 500
                    // digest characters.
                    await _vectorStore.UpsertAsync(ContinuumCollection, new VectorRecord
                    {
                        Id = digestId,
                        Vector = vector,
                        Metadata = new Dictionary<string, object>
                        {
                            ["key"] = request.Focus,
                            ["title"] = Truncate(focusData.FocusText, 120) ?? request.Focus,
                            ["preview"] = Truncate(digestText, 500)!,
                            ["category"] = "focus_digest",
                            ["item_count"] = items.Count,
                        }
                    }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogWarning("aggregate: digest of {Focus} not embedded; continuum index skipped", request.Focus);
                }
            }

            // Status, commit time and snapshot id are set on the deserialized object and the whole
            // focus is written back, also when no vector store is configured.
            focusData.Status = "committed";
            focusData.CommittedAt = DateTime.UtcNow;
            focusData.SnapshotId = digestId;
            await _coherenceStore.SetFocusJsonAsync(request.Focus, JsonSerializer.Serialize(focusData, SafeJson.CamelCase), cancellationToken).ConfigureAwait(false);

            // The audit entry is written only after the focus has been saved; its details record
            // the digest id and item count.
            if (_focusAuditStore is not null)
            {
                await _focusAuditStore.AppendAsync(request.Focus, new FocusAuditEntry
                {
                    AgentId = "aggregate",
                    Action = "focus_aggregated",
                    Details = $"Digest {digestId} over {items.Count} items"
                }, cancellationToken).ConfigureAwait(false);
            }

            sw.Stop();
            // The elapsed time starts after validation, so it covers the lock wait, load,
            // embedding and saves.
            return Result<AggregateResponse>.Success(new AggregateResponse(request.Focus, items.Count, digestId, "committed", sw.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            // This also catches cancellation, which is returned as aggregate_error instead of
            // propagating to the caller.
            _logger.LogError(ex, "aggregate failed for {Focus}", request.Focus);
            return Result<AggregateResponse>.Failure(new Error("aggregate_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }
}
