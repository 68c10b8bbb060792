using Microsoft.EntityFrameworkCore;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Interfaces;
using ValraVan.Storage.EfCore;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Infrastructure.Postgres;

namespace ValraVan.Api.Services;

/// <summary>
/// The workflow instances bound to an inbox thread: those of the tenant whose participants carry
/// the thread's aggregate key, newest activity first.
/// </summary>
public sealed class InboxThreadWorkflowLookup(IDbContextFactory<WorkflowDbContext> workflows) : IInboxThreadWorkflows
{
    private const int Limit = 50;

    public async Task<IReadOnlyList<InboxThreadWorkflow>> ListForThreadAsync(
        string tenantId, string aggregateKey, CancellationToken cancellationToken = default)
    {
        // A blank key returns nothing without a query, because a substring test with it would
        // match nearly every row.
        if (string.IsNullOrWhiteSpace(aggregateKey)) return [];
        await using var db = await workflows.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Matching is a substring test on the raw participants JSON text, limited to the tenant.
        var rows = await db.CaseInstances.AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.ParticipantsJson.Contains(aggregateKey))
            .OrderByDescending(r => r.LastEventAt)
            .Take(Limit)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // An undefined status number prints as its digits, because Enum.ToString does that.
        return rows.Select(r => new InboxThreadWorkflow(
            r.WorkflowId, r.DefinitionKey, r.DefinitionVersion, ((WorkflowStatus)r.Status).ToString(),
            r.StartedAt, r.LastEventAt, r.TokenCount, r.SuspendedCount, r.FailureReason)).ToList();
    }
}

/// <summary>
/// Related knowledge for an inbox thread: one similarity search over the experiences, with the
/// given text or else the thread's own title and summary as the query. Null when the search fails.
/// </summary>
public sealed class InboxRelatedKnowledgeLookup(
    IExperienceService experiences, IDbContextFactory<ValraVanDbContext> db, ILogger<InboxRelatedKnowledgeLookup> logger) : IInboxRelatedKnowledge
{
    private const double RelevanceFloor = 0.5;

    public async Task<InboxKnowledgeResult?> FindForThreadAsync(string aggregateKey, string? text, int limit, CancellationToken cancellationToken = default)
    {
        var query = text;
        if (string.IsNullOrWhiteSpace(query))
        {
            await using var context = await db.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var head = await context.InboxItems.AsNoTracking()
                .Where(i => i.AggregateKey == aggregateKey && i.ParentItemId == null)
                .Select(i => new { i.Title, i.Summary })
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            // The thread head is the item without a parent. Its text is "Title\nSummary", trimmed.
            // With no head, the query stays null.
            query = head is null ? null : $"{head.Title}\n{head.Summary}".Trim();
        }

        // A blank query gives an empty result, not null. Null is kept for a failed search.
        if (string.IsNullOrWhiteSpace(query)) return new InboxKnowledgeResult([], "The thread has no text to search with.");

        try
        {
            // Only experiences at or above the 0.5 relevance floor come back, at most "limit" of
            // them.
            var found = await experiences.SearchSimilarAsync(query, limit, RelevanceFloor, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A failed search result returns null, the same as a thrown failure.
            if (!found.IsSuccess) return null;
            var related = found.Value!
                .Select(e => new InboxRelatedExperience(e.Id, e.Title, e.Category, e.SimilarityScore,
                    string.Equals(e.Title, query, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            return new InboxKnowledgeResult(related, related.Count == 0 ? "Nothing reached the relevance floor." : $"{related.Count} related experience(s).");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Related-knowledge search for {AggregateKey} failed", aggregateKey);
            return null;
        }
    }
}
