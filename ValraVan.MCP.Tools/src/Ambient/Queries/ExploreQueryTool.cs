/*
 * Answers an explore query for one focus by reading its JSON from the coherence store. It drops
 * expired items, optionally filters them by type, and returns the nearest items (lowest Distance)
 * up to a limit. With Depth "full" it also reads the stash and adds the 20 most recently evicted
 * entries. It always tries to attach recent memories and a memory count from the memory store.
 * Stash parse errors and memory-store failures are logged and leave those parts empty, while any
 * other exception becomes an explore_error failure with a sanitized message.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>
/// Explore query tool implementation.
/// Inspects focus state and stash contents without modification via focus-coherence.
/// </summary>
public class ExploreQueryTool : IExploreQueryHandler
{
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IFocusMemoryStore _memoryStore;
    private readonly ILogger<ExploreQueryTool> _logger;

    public ExploreQueryTool(
        IFocusCoherenceStore coherenceStore,
        IFocusMemoryStore memoryStore,
        ILogger<ExploreQueryTool> logger)
    {
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _memoryStore = memoryStore ?? throw new ArgumentNullException(nameof(memoryStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<ExploreResponse>> HandleAsync(
        ExploreRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the stopwatch starts, so a blank focus is rejected without any
        // store call.
        if (string.IsNullOrWhiteSpace(request.Focus))
        {
            return Result<ExploreResponse>.Failure(new Error("invalid_input", "Focus is required"));
        }

        var sw = Stopwatch.StartNew();

        try
        {
            var now = DateTime.UtcNow;

            // Query focus via focus-coherence
            var focusJson = await _coherenceStore.GetFocusJsonAsync(request.Focus, cancellationToken).ConfigureAwait(false);

            // A null or empty JSON string from the store is treated as the focus not existing.
            if (string.IsNullOrEmpty(focusJson))
            {
                return Result<ExploreResponse>.Failure(new Error("not_found", $"Focus '{request.Focus}' not found"));
            }

            var focusData = JsonSerializer.Deserialize<FocusData>(focusJson, ValraVan.SharedKernel.SafeJson.CamelCase);
            if (focusData is null)
            {
                return Result<ExploreResponse>.Failure(new Error("parse_error", "Failed to parse focus data"));
            }

            // Filter expired items
            var items = focusData.Items?
                .Where(item => !item.Ttl.HasValue || now < item.CreatedAt.AddSeconds(item.Ttl.Value))
                .ToList() ?? new List<FocusItem>();

            // Filter by type if specified
            if (!string.IsNullOrEmpty(request.Type))
            {
                // Type matching is exact and case-sensitive. It runs on the already
                // expiry-filtered list, where an item survives only if it has no Ttl or now is
                // before CreatedAt plus Ttl seconds (created at T with Ttl 60, it is dropped from
                // T+60s on).
                items = items.Where(i => i.Type == request.Type).ToList();
            }

            // Apply limit
            var limit = request.Limit ?? 50;
            // Ascending Distance keeps the closest items, and the limit defaults to 50. ItemCount
            // later reports items.Count, taken before this cut, so 80 live items with no limit
            // give ItemCount 80 but only 50 entries here.
            var truncatedItems = items
                .OrderBy(i => i.Distance)
                .Take(limit)
                .Select(i => new FocusItemInfo(
                    Key: i.Key,
                    Type: i.Type,
                    Tags: i.Tags ?? string.Empty,
                    Preview: Truncate(i.Content, 200) ?? string.Empty,
                    Distance: i.Distance,
                    UpdatedAt: i.UpdatedAt))
                .ToList();

            // Get stash if depth=full
            List<StashItemInfo>? stashInfos = null;
            // Depth must equal "full" exactly (ordinal, case-sensitive). Any other value skips the
            // stash read and leaves Stash null.
            if (request.Depth == "full")
            {
                var stashJson = await _coherenceStore.GetStashJsonAsync(request.Focus, cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(stashJson))
                {
                    // Only JsonException is caught here, so an unparseable stash leaves stashInfos
                    // null while other errors reach the outer catch and fail the whole query.
                    try
                    {
                        var stashData = JsonSerializer.Deserialize<StashData>(stashJson, ValraVan.SharedKernel.SafeJson.CamelCase);
                        // Newest evictions come first, capped at 20 whatever the request limit is.
                        stashInfos = stashData?.Items?
                            .OrderByDescending(s => s.EvictedAt)
                            .Take(20)
                            .Select(s => new StashItemInfo(
                                Key: s.Key,
                                Type: s.Type,
                                Tags: s.Tags,
                                EvictedAt: s.EvictedAt))
                            .ToList();
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogWarning(ex, "Failed to parse stash for {Focus}", request.Focus);
                    }
                }
            }

            // Recent memory bundle, bounded by the request limit.
            IReadOnlyList<ExploreMemoryInfo>? memories = null;
            int memoryCount = 0;
            // A memory-store failure is logged as a warning; the explore
            // response still returns, as with the stash parse-error fallback above.
            try
            {
                // The memory fetch reuses the same default of 50 as the item list.
                var memoryFetchLimit = request.Limit ?? 50;
                var recent = await _memoryStore.GetRecentAsync(
                    request.Focus,
                    count: memoryFetchLimit,
                    ct: cancellationToken).ConfigureAwait(false);

                memories = recent.Select(m => new ExploreMemoryInfo(
                    Id: m.Id,
                    Preview: Truncate(m.Content, 200) ?? string.Empty,
                    Category: m.Category ?? string.Empty,
                    ProducedBy: m.ProducedBy,
                    CreatedAt: m.CreatedAt)).ToList();

                // This runs after the recent list is built, so if only this count call throws,
                // Memories is kept while MemoryCount stays 0.
                memoryCount = await _memoryStore.GetCountAsync(
                    request.Focus,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception memEx)
            {
                // Any exception type is swallowed here, unlike the stash block, which lets
                // non-JSON errors propagate.
                _logger.LogWarning(
                    memEx,
                    "Memory-store read failed for {Focus}; explore response will omit memories",
                    request.Focus);
            }

            // Elapsed time covers the store reads and filtering, not the input validation.
            sw.Stop();

            var response = new ExploreResponse(
                Focus: request.Focus,
                FocusText: focusData.FocusText,
                Status: focusData.Status,
                ItemCount: items.Count,
                Items: truncatedItems,
                Stash: stashInfos!,
                DurationMs: sw.ElapsedMilliseconds)
            {
                Memories = memories,
                MemoryCount = memoryCount
            };

            return Result<ExploreResponse>.Success(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Explore query failed for {Focus}", request.Focus);
            // Only a sanitized form of the exception goes into the result, while the full
            // exception is written to the error log.
            return Result<ExploreResponse>.Failure(new Error("explore_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    /// <summary>
    /// Text up to maxLength is returned unchanged. Longer text keeps maxLength - 3 characters plus
    /// "...", so 250 characters with maxLength 200 become 197 plus the ellipsis, 200 in total. Null
    /// passes through as null, and callers substitute an empty string.
    /// </summary>
    private static string? Truncate(string? text, int maxLength)
    {
        if (text is null) return null;
        return text.Length <= maxLength
            ? text
            : text[..(maxLength - 3)] + "...";
    }
}
