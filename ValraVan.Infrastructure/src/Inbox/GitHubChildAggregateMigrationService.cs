using System.Text.Json;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Re-parents GitHub activity that was filed as top-level aggregates onto its repository.
/// </summary>
public sealed partial class GitHubChildAggregateMigrationService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<GitHubChildAggregateMigrationService> _logger;

    private const string RepositoryPrefix = "github:repo:";

    private DateTime? _backfillFloor;

    private const int BatchSize = 200;

    /// <summary>Rest this long once a full scan completes with nothing left to move. Reset by any change.</summary>
    private static readonly TimeSpan Idle = TimeSpan.FromHours(6);

    /// <summary>
    /// Prefixes that hold GitHub children. The repository's own prefix is deliberately absent:
    /// repository heads are unit-of-work aggregates in their own right, and their rows are
    /// never owned by another aggregate.
    /// </summary>
    private static readonly string[] DemotedPrefixes =
    [
        "github:pr:",
        "github:issue:",
        "github:push:",
        "github:deployment:",
    ];

    /// <summary>Places in a GitHub payload that carry the item's web URL, tried in order.</summary>
    private static readonly string[][] HtmlUrlPaths =
    [
        ["html_url"],
        ["pull_request", "html_url"],
        ["issue", "html_url"],
        ["comment", "html_url"],
        ["release", "html_url"],
        ["repository", "html_url"],
    ];

    public GitHubChildAggregateMigrationService(
        IServiceScopeFactory scopes,
        ILogger<GitHubChildAggregateMigrationService> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the system settle after startup before claiming connections.
        try { await Task.Delay(TimeSpan.FromSeconds(45), stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // Each pass handles at most one batch per step and loops while work was done; it rests for
        // Idle only after a pass in which neither step moved anything.
        while (!stoppingToken.IsCancellationRequested)
        {
            bool movedAnything;
            try
            {
                var viaUrl = await MigrateBatchAsync(stoppingToken).ConfigureAwait(false);

                // Second half of the repair: runs after MigrateBatchAsync in the same pass.
                var viaBackfill = await BackfillSourceUrlsAsync(stoppingToken).ConfigureAwait(false);

                // Either step counting as progress keeps the loop on the short two-second cadence,
                // so a backlog drains batch by batch.
                movedAnything = viaUrl || viaBackfill;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (DbUpdateException dbError)
            {
                _logger.LogInformation(dbError,
                    "Re-parenting collided with live ingest; re-reading and continuing");
                // A collision with concurrent ingest is treated as progress, so the next pass
                // re-reads promptly instead of resting for six hours.
                movedAnything = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Re-parenting GitHub heads failed; retrying later");
                // Any other failure takes the idle path, so a persistent fault is retried after
                // Idle and does not spin.
                movedAnything = false;
            }

            if (movedAnything)
            {
                // Pause between batches rather than working a table empty.
                try { await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            try { await Task.Delay(Idle, stoppingToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The first non-empty web URL found in a GitHub payload, or null when the payload is
    /// empty, not an object, not valid JSON or carries none.
    /// </summary>
    private static string? HtmlUrl(string? contentJson)
    {
        // An empty object literal is short-circuited without parsing; it can carry no URL.
        if (string.IsNullOrWhiteSpace(contentJson) || contentJson == "{}")
            return null;

        try
        {
            using var doc = JsonDocument.Parse(contentJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            foreach (var path in HtmlUrlPaths)
            {
                var node = doc.RootElement;
                var found = true;
                foreach (var segment in path)
                {
                    // A missing segment or a non-object along the way abandons only this path, and
                    // the next one in HtmlUrlPaths is tried.
                    if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(segment, out var next))
                    {
                        found = false;
                        break;
                    }
                    node = next;
                }

                // A present but empty string does not stop the search; a later path may still
                // supply a URL.
                if (found && node.ValueKind == JsonValueKind.String)
                {
                    var url = node.GetString();
                    if (!string.IsNullOrEmpty(url))
                        return url;
                }
            }
        }
        catch (JsonException) { }

        return null;
    }

    /// <summary>
    /// The repository key for a demoted child's aggregate key, or null when the key does
    /// not name an owner/name repository.
    /// </summary>
    internal static string? RepositoryKeyFor(string aggregateKey)
    {
        // owner/name never contains ':' or '#', so everything after the
        // FIRST of either separator is discarded.
        foreach (var prefix in DemotedPrefixes)
        {
            // Ordinal comparison keeps matching culture-independent, since keys are machine
            // identifiers.
            if (!aggregateKey.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var rest = aggregateKey[prefix.Length..];
            // Example: "github:pr:acme/web#42" leaves "acme/web#42" after the prefix, the cut
            // falls at '#', and the repository is "acme/web".
            var cut = rest.AsSpan().IndexOfAny('#', ':');
            var repository = cut < 0 ? rest : rest[..cut];
            // Exactly one slash plus a length over two rejects shapes such as "acme", "a/b/c" and
            // "/"; "acme/web" yields "github:repo:acme/web".
            return repository.Count(c => c == '/') == 1 && repository.Length > 2
                ? RepositoryPrefix + repository
                : null;
        }

        return null;
    }

    /// <summary>
    /// The head takes its tenant, user and timestamps from the child that caused it, so it sorts
    /// with that child's activity; its title and unit of work are the bare owner/name.
    /// </summary>
    private static InboxItemEntity NewRepositoryHead(InboxItemEntity child, string repositoryKey) =>
        new()
        {
            Id = Guid.NewGuid(),
            TenantId = child.TenantId,
            UserId = child.UserId,
            Source = "github",
            ContentType = "github.aggregate.repo",
            Title = repositoryKey[RepositoryPrefix.Length..],
            Summary = null,
            Status = "pending",
            Priority = "medium",
            AggregateKey = repositoryKey,
            UnitOfWork = repositoryKey[RepositoryPrefix.Length..],
            ContentJson = "{}",
            CanonicalTags = [],
            CreatedAt = child.CreatedAt,
            UpdatedAt = child.UpdatedAt,
        };

    /// <summary>Ordinal equality over (tenant, key) pairs.</summary>
    private sealed class TenantKeyComparer : IEqualityComparer<(string TenantId, string Key)>
    {
        /// <summary>
        /// Stateless, so one shared instance serves every dictionary or set that uses it.
        /// </summary>
        public static readonly TenantKeyComparer Instance = new();

        public bool Equals((string TenantId, string Key) x, (string TenantId, string Key) y) =>
            string.Equals(x.TenantId, y.TenantId, StringComparison.Ordinal)
            && string.Equals(x.Key, y.Key, StringComparison.Ordinal);

        /// <summary>
        /// Hashing goes through the default string hash, which agrees with ordinal equality.
        /// </summary>
        public int GetHashCode((string TenantId, string Key) obj) =>
            HashCode.Combine(obj.TenantId, obj.Key);
    }
}
