/*
 * Serves the history of one inbox entry: it resolves the caller's scope from the current HTTP
 * request, parses the id as a GUID, confirms the entry is visible through a scoped fetch, then
 * fetches a clamped number of timeline rows and maps them to response entries with shortened
 * summaries. Each failing step returns a Result failure rather than throwing, and the same scope
 * value goes to both service calls.
 */
namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

/// <summary>
/// Thin MCP adapter over <see cref="IInboxService.GetTimelineAsync"/> — the lifecycle history of one
/// inbox entry, newest first. Owner-or-operator gated: an id the caller cannot see is reported as
/// not found.
/// </summary>
public sealed class InboxTimelineCommandTool : IInboxTimelineCommandHandler
{
    /// <summary>
    /// The response reports the clamped value, so a request for 500 rows comes back with a limit of
    /// 100.
    /// </summary>
    private const int MaxLimit = 100;
    private const int PreviewLength = 240;

    private readonly IInboxService _inboxService;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<InboxTimelineCommandTool> _logger;

    public InboxTimelineCommandTool(
        IInboxService inboxService,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<InboxTimelineCommandTool> logger)
    {
        _inboxService = inboxService;
        _identityProvider = identityProvider;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<Result<InboxTimelineResponse>> HandleAsync(InboxTimelineRequest request, CancellationToken cancellationToken = default)
    {
        var scopeResult = InboxAgentScope.Resolve(_httpContextAccessor, _identityProvider);
        if (scopeResult.IsFailure)
        {
            return Result<InboxTimelineResponse>.Failure(scopeResult.Error);
        }

        if (!Guid.TryParse(request.Id, out var id))
        {
            return Result<InboxTimelineResponse>.Failure(
                new Error("invalid_id", $"'{request.Id}' is not a valid inbox item id (expected a GUID — use the id field from inbox_list)."));
        }

        // Owner-or-operator gate: an item the caller cannot see is reported as not found.
        var item = await _inboxService.GetByIdAsync(scopeResult.Value, id, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            return Result<InboxTimelineResponse>.Failure(
                new Error("not_found", $"Inbox item '{request.Id}' not found (or not visible to the caller)."));
        }

        // A limit of 0 or a negative value becomes 1, so at least one row is always asked for.
        var clampedLimit = Math.Clamp(request.Limit, 1, MaxLimit);
        var rows = await _inboxService.GetTimelineAsync(scopeResult.Value, id, clampedLimit, cancellationToken).ConfigureAwait(false);
        // Entries are re-sorted newest first here, so the response order does not depend on the
        // order the service returns rows in.
        var entries = rows
            .Select(r => new InboxTimelineEntry(
                r.Id, r.ContentType, r.Title, r.CreatedAt, Truncate(r.Summary), r.IsActivity, r.IsNewSinceSeen))
            .OrderByDescending(e => e.At)
            .ToList();

        _logger.LogDebug("inbox_timeline: {Count} entries for {ItemId}", entries.Count, request.Id);
        return Result<InboxTimelineResponse>.Success(new InboxTimelineResponse(entries, entries.Count, clampedLimit));
    }

    /// <summary>
    /// Summaries longer than PreviewLength are cut and marked with an ellipsis: a 300-character
    /// summary becomes its first 240 characters plus "…", 241 in total; null and summaries of 240
    /// or fewer characters pass through unchanged.
    /// </summary>
    private static string? Truncate(string? s) =>
        s is not null && s.Length > PreviewLength ? s[..PreviewLength] + "…" : s;
}
