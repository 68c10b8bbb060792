/*
 * Sends focus-scoped cache requests, by operation name, to set, get, list and purge handlers over
 * IFocusCacheStore. Operation names are matched case-insensitively after a shared FocusKey check,
 * so each handler can assume the key is present. The two mutating operations, set and purge, route
 * a FocusRealtimeEvent through the gateway after the store write so listeners learn the cache
 * changed; reads emit nothing. Any exception from a handler, the store or the gateway is logged
 * with the operation and key and returned as a cache_error failure with a sanitized message.
 */
using System;
using Dispatch.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Focus Cache MCP tool implementation.
/// Manages key-value cache objects scoped to a focus.
/// </summary>
public class FocusCacheCommandTool : IFocusCacheCommandHandler
{
    private readonly IFocusCacheStore _cacheStore;
    private readonly IGateway<FocusRealtimeEvent> _realtimeGateway;
    private readonly ILogger<FocusCacheCommandTool> _logger;

    public FocusCacheCommandTool(
        IFocusCacheStore cacheStore,
        IGateway<FocusRealtimeEvent> realtimeGateway,
        ILogger<FocusCacheCommandTool> logger)
    {
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _realtimeGateway = realtimeGateway ?? throw new ArgumentNullException(nameof(realtimeGateway));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<FocusCacheResponse>> HandleAsync(FocusCacheRequest request, CancellationToken ct = default)
    {
        // Checked once here for every operation, which is why the handlers below use FocusKey!
        // without checking it again.
        if (string.IsNullOrWhiteSpace(request.FocusKey))
        {
            return Result<FocusCacheResponse>.Failure(new Error("invalid_input", "FocusKey is required"));
        }

        try
        {
            // A null Op passes through the null-conditional to the default arm, which returns
            // invalid_op with the list of valid names.
            return request.Op?.ToLowerInvariant() switch
            {
                "set" => await HandleSetAsync(request, ct).ConfigureAwait(false),
                "get" => await HandleGetAsync(request, ct).ConfigureAwait(false),
                "list" => await HandleListAsync(request, ct).ConfigureAwait(false),
                "purge" => await HandlePurgeAsync(request, ct).ConfigureAwait(false),
                _ => Result<FocusCacheResponse>.Failure(new Error("invalid_op", $"Unknown operation '{request.Op}'. Use: set, get, list, purge"))
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "focus_cache({Op}) failed for {FocusKey}", request.Op, request.FocusKey);
            return Result<FocusCacheResponse>.Failure(new Error("cache_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    private async Task<Result<FocusCacheResponse>> HandleSetAsync(FocusCacheRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ObjectKey))
        {
            return Result<FocusCacheResponse>.Failure(new Error("invalid_input", "ObjectKey is required for set"));
        }

        // A whitespace-only value is rejected, so set can never store an empty or blank string.
        if (string.IsNullOrWhiteSpace(request.Value))
        {
            return Result<FocusCacheResponse>.Failure(new Error("invalid_input", "Value is required for set"));
        }

        // A TtlSeconds of 90 becomes a 90-second TimeSpan; when no TTL is given, null is passed to
        // the store.
        var ttl = request.TtlSeconds.HasValue ? TimeSpan.FromSeconds(request.TtlSeconds.Value) : (TimeSpan?)null;
        await _cacheStore.SetAsync(request.FocusKey!, request.ObjectKey, request.Value, ttl, ct).ConfigureAwait(false);

        // The event is sent only after SetAsync returns, so a store failure sends no cache_updated
        // event. A gateway failure after a successful write still produces a cache_error result
        // even though the value was stored.
        await _realtimeGateway.RouteAsync(
            new FocusRealtimeEvent("cache_updated", request.FocusKey!, null), ct).ConfigureAwait(false);

        return Result<FocusCacheResponse>.Success(new FocusCacheResponse(
            Status: "ok",
            Message: $"Cache object '{request.ObjectKey}' set"));
    }

    private async Task<Result<FocusCacheResponse>> HandleGetAsync(FocusCacheRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ObjectKey))
        {
            return Result<FocusCacheResponse>.Failure(new Error("invalid_input", "ObjectKey is required for get"));
        }

        // The store's return value is passed through unchanged in a success result; this handler
        // adds no not-found case of its own.
        var value = await _cacheStore.GetAsync(request.FocusKey!, request.ObjectKey, ct).ConfigureAwait(false);

        return Result<FocusCacheResponse>.Success(new FocusCacheResponse(
            Status: "ok",
            Value: value));
    }

    private async Task<Result<FocusCacheResponse>> HandleListAsync(FocusCacheRequest request, CancellationToken ct)
    {
        // Count is read from the returned collection, so it always matches Entries.
        var items = await _cacheStore.GetAllAsync(request.FocusKey!, ct).ConfigureAwait(false);

        return Result<FocusCacheResponse>.Success(new FocusCacheResponse(
            Status: "ok",
            Entries: items,
            Count: items.Count));
    }

    private async Task<Result<FocusCacheResponse>> HandlePurgeAsync(FocusCacheRequest request, CancellationToken ct)
    {
        // Purge needs only the focus key, and any ObjectKey on the request is ignored.
        await _cacheStore.PurgeAsync(request.FocusKey!, ct).ConfigureAwait(false);

        await _realtimeGateway.RouteAsync(
            new FocusRealtimeEvent("cache_purged", request.FocusKey!, null), ct).ConfigureAwait(false);

        return Result<FocusCacheResponse>.Success(new FocusCacheResponse(
            Status: "ok",
            Message: "Cache purged"));
    }
}
