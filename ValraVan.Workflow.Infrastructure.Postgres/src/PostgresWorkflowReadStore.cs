/*
 * Serves and maintains the operator read model of workflows, stored as one instance row per
 * workflow plus token rows keyed by the workflow id. Both read queries share Filter, which
 * composes optional tenant, definition, status and node predicates into one SQL query. ListAsync
 * adds ordering and paging to it, and CountAsync counts the same set. UpsertAsync overwrites the
 * instance row's fields and swaps its whole token set in a single SaveChanges. Participants are
 * kept as a JSON string and decoded leniently on read.
 */
namespace ValraVan.Workflow.Infrastructure.Postgres;

using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Postgres-backed <see cref="IWorkflowReadStore"/>: the operator read-model projection
/// over the EF <see cref="WorkflowInstanceRow"/> / <see cref="WorkflowTokenRow"/>
/// tables. Filter + paginate + sort SQL-side.
/// </summary>
public sealed class PostgresWorkflowReadStore : IWorkflowReadStore, IWorkflowReadModelWriter
{
    /// <summary>The largest page size a list query returns.</summary>
    public const int MaxLimit = 100;

    private readonly WorkflowDbContext db;

    /// <summary>
    /// Creates the read store.
    /// </summary>
    public PostgresWorkflowReadStore(WorkflowDbContext db) => this.db = db;

    /// <param name="ct">Cancellation.</param>
    /// <inheritdoc />
    public async Task<IReadOnlyList<WorkflowSummary>> ListAsync(WorkflowQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Sorting newest LastEventAt first, with WorkflowId as tie-breaker, keeps page boundaries
        // stable. A negative Offset becomes 0 and Limit is clamped to 1..MaxLimit, so Limit 0
        // returns one row and Limit 500 returns 100.
        List<WorkflowInstanceRow> rows = await this.Filter(query)
            .OrderByDescending(r => r.LastEventAt)
            .ThenBy(r => r.WorkflowId)
            .Skip(Math.Max(0, query.Offset))
            .Take(Math.Clamp(query.Limit, 1, MaxLimit))
            .AsNoTracking()
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return [.. rows.Select(Map)];
    }

    /// <param name="ct">Cancellation.</param>
    /// <inheritdoc />
    public Task<int> CountAsync(WorkflowQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Counts the same filtered set without ordering or paging, so the total agrees with what
        // ListAsync pages through.
        return this.Filter(query).CountAsync(ct);
    }

    /// <inheritdoc />
    public async Task<WorkflowDetail?> GetAsync(string caseId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(caseId);
        WorkflowInstanceRow? row = await this.db.CaseInstances.AsNoTracking()
            .FirstOrDefaultAsync(r => r.WorkflowId == caseId, ct).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        // Tokens come from a second query, ordered by TokenId, and are only fetched once the
        // instance row is known to exist.
        List<WorkflowTokenRow> tokens = await this.db.CaseTokens.AsNoTracking()
            .Where(t => t.WorkflowId == caseId).OrderBy(t => t.TokenId).ToListAsync(ct).ConfigureAwait(false);
        WorkflowSummary summary = Map(row);
        return new WorkflowDetail(summary,
            [.. tokens.Select(t => new WorkflowTokenView(t.TokenId, t.Node, t.Scope, t.Suspended, t.SuspendedRequestId))],
            Participants(row.ParticipantsJson));
    }

    /// <inheritdoc />
    public async Task UpsertAsync(WorkflowDetail detail, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(detail);
        WorkflowSummary s = detail.Summary;
        // Loaded with tracking, unlike the reads, so the property assignments below are picked up
        // by SaveChangesAsync.
        WorkflowInstanceRow? row = await this.db.CaseInstances
            .FirstOrDefaultAsync(r => r.WorkflowId == s.WorkflowId, ct).ConfigureAwait(false);
        if (row is null)
        {
            // StartedAt is set only when the row is created; later upserts may only move it
            // earlier.
            row = new WorkflowInstanceRow
            {
                WorkflowId = s.WorkflowId, StartedAt = s.StartedAt,
            };
            this.db.CaseInstances.Add(row);
        }

        row.TenantId = s.TenantId;
        row.DefinitionKey = s.DefinitionKey;
        row.DefinitionVersion = s.DefinitionVersion;
        // Status is stored as its integer value, which is why Filter and Map cast between int and
        // WorkflowStatus.
        row.Status = (int)s.Status;
        row.TokenCount = s.TokenCount;
        row.SuspendedCount = s.SuspendedCount;
        row.LastEventAt = s.LastEventAt;
        row.FailureReason = s.FailureReason;
        row.ParticipantsJson = global::System.Text.Json.JsonSerializer.Serialize(
            detail.Participants, WorkflowSerialization.Options);
        // Keeps the earliest start seen. With a stored 10:05, an incoming 10:00 replaces it, while
        // an incoming 10:10 leaves 10:05.
        if (s.StartedAt < row.StartedAt)
        {
            row.StartedAt = s.StartedAt;
        }

        // Replaces the token set rather than merging it, so any stored token missing from
        // detail.Tokens is deleted. The removals, the additions and the instance changes are all
        // written by the single SaveChangesAsync call.
        List<WorkflowTokenRow> stale = await this.db.CaseTokens
            .Where(t => t.WorkflowId == s.WorkflowId).ToListAsync(ct).ConfigureAwait(false);
        this.db.CaseTokens.RemoveRange(stale);
        foreach (WorkflowTokenView tv in detail.Tokens)
        {
            this.db.CaseTokens.Add(new WorkflowTokenRow
            {
                WorkflowId = s.WorkflowId, TokenId = tv.TokenId, Node = tv.Node, Scope = tv.Scope,
                Suspended = tv.Suspended, SuspendedRequestId = tv.SuspendedRequestId,
            });
        }

        await this.db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> IsEmptyAsync(CancellationToken ct = default) =>
        !await this.db.CaseInstances.AnyAsync(ct).ConfigureAwait(false);

    private IQueryable<WorkflowInstanceRow> Filter(WorkflowQuery q)
    {
        IQueryable<WorkflowInstanceRow> query = this.db.CaseInstances.AsQueryable();
        if (!string.IsNullOrWhiteSpace(q.TenantId))
        {
            query = query.Where(r => r.TenantId == q.TenantId);
        }

        if (!string.IsNullOrWhiteSpace(q.DefinitionKey))
        {
            query = query.Where(r => r.DefinitionKey == q.DefinitionKey);
        }

        if (q.Status is { } status)
        {
            query = query.Where(r => r.Status == (int)status);
        }

        if (!string.IsNullOrWhiteSpace(q.Node))
        {
            // Matches a workflow when any of its tokens sits at the given node, via a correlated
            // subquery on the token table.
            query = query.Where(r => this.db.CaseTokens.Any(t => t.WorkflowId == r.WorkflowId && t.Node == q.Node));
        }

        return query;
    }

    private static WorkflowSummary Map(WorkflowInstanceRow r) => new(
        r.WorkflowId, r.TenantId, r.DefinitionKey, r.DefinitionVersion, (WorkflowStatus)r.Status,
        r.TokenCount, r.SuspendedCount, r.StartedAt, r.LastEventAt, r.FailureReason);

    /// <summary>
    /// Empty or whitespace text, a JSON null, or malformed JSON all yield an empty dictionary
    /// instead of an exception, so one bad participants column cannot fail GetAsync.
    /// </summary>
    private static global::System.Collections.Generic.Dictionary<string, string> Participants(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new global::System.Collections.Generic.Dictionary<string, string>();
        }

        try
        {
            return global::System.Text.Json.JsonSerializer.Deserialize<global::System.Collections.Generic.Dictionary<string, string>>(
                json, WorkflowSerialization.Options) ?? new global::System.Collections.Generic.Dictionary<string, string>();
        }
        catch (global::System.Text.Json.JsonException)
        {
            return new global::System.Collections.Generic.Dictionary<string, string>();
        }
    }
}
