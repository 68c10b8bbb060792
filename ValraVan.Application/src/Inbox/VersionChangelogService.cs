using System.Text;

using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;

using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Implementation of <see cref="IVersionChangelogService"/> that derives a changelog from the
/// inbox's resolved items (the durable record of work), scoped to a unit of work, grouped by
/// outcome.
/// </summary>
public sealed class VersionChangelogService : IVersionChangelogService
{
    private readonly IInboxService _inbox;
    private readonly ILogger<VersionChangelogService> _logger;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="inbox">The inbox service used to read resolved items.</param>
    /// <param name="logger">Logger.</param>
    public VersionChangelogService(IInboxService inbox, ILogger<VersionChangelogService> logger)
    {
        _inbox = inbox;
        _logger = logger;
    }

    /// <inheritdoc/>
    public string Source => "inbox-resolved";

    /// <summary>
    /// Queries the resolved items of a unit of work since an optional timestamp.
    /// </summary>
    /// <param name="inbox">The inbox service.</param>
    /// <param name="workUnitId">Work-unit identifier.</param>
    /// <param name="sinceUtc">Optional lower bound on resolution time.</param>
    /// <param name="scope">Scope context.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The resolved items, or an empty list when the identifier is malformed.</returns>
    internal static async Task<IReadOnlyList<InboxResolvedItem>> FetchResolvedAsync(
        IInboxService inbox,
        string workUnitId,
        DateTime? sinceUtc,
        ScopeContext scope,
        CancellationToken ct)
    {
        // The identifier must be "domain:owner" with both parts non-empty; "a:" or ":b" yields no
        // items. Only the first colon splits, so "x:y:z" gives domain "x" and owner "y:z".
        var colon = workUnitId.IndexOf(':', StringComparison.Ordinal);
        if (colon <= 0 || colon == workUnitId.Length - 1)
        {
            return Array.Empty<InboxResolvedItem>();
        }

        var domain = workUnitId[..colon];
        var ownerId = workUnitId[(colon + 1)..];

        // At most 200 items are requested, so a busy unit of work may produce a partial changelog.
        return await inbox.GetResolvedByUnitOfWorkAsync(scope, domain, ownerId, sinceUtc, 200, ct)
            .ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task<string> DeriveAsync(string workUnitId, DateTime? sinceUtc, ScopeContext scope, CancellationToken ct = default)
    {
        var resolved = await FetchResolvedAsync(_inbox, workUnitId, sinceUtc, scope, ct).ConfigureAwait(false);
        if (resolved.Count == 0)
        {
            // No items, or a malformed identifier, gives an empty changelog rather than empty
            // headings.
            return string.Empty;
        }

        // Group by outcome.
        var merged = new List<InboxResolvedItem>();
        var unmerged = new List<InboxResolvedItem>();
        var completed = new List<InboxResolvedItem>();

        foreach (var item in resolved)
        {
            // Checked before the "unmerged" test because "unmerged" itself contains "merged"; an
            // item counts as merged only when "merged" appears and "unmerged" does not.
            if (item.Resolution?.Contains("merged", StringComparison.OrdinalIgnoreCase) == true &&
                !item.Resolution.Contains("unmerged", StringComparison.OrdinalIgnoreCase))
            {
                merged.Add(item);
            }
            else if (item.Resolution?.Contains("unmerged", StringComparison.OrdinalIgnoreCase) == true)
            {
                unmerged.Add(item);
            }
            else
            {
                // A null resolution, or any text without "merged", falls here, so every item lands
                // in exactly one of the three lists.
                completed.Add(item);
            }
        }

        var sb = new StringBuilder();
        // Sections are written in this fixed order, and AppendSection skips any that are empty, so
        // a missing outcome leaves no heading.
        AppendSection(sb, "Merged", merged);
        AppendSection(sb, "Completed", completed);
        AppendSection(sb, "Closed unmerged (possibly superseded or cherry-picked)", unmerged);

        _logger.LogDebug(
            "Changelog for {WorkUnit} since {Since}: {Merged} merged, {Completed} completed, {Unmerged} unmerged",
            workUnitId, sinceUtc, merged.Count, completed.Count, unmerged.Count);
        // Each section ends with a blank line; trimming removes the one after the last section.
        return sb.ToString().TrimEnd();
    }

    private static void AppendSection(StringBuilder sb, string title, List<InboxResolvedItem> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        sb.Append("## ").AppendLine(title);
        foreach (var item in items)
        {
            sb.Append("- ").AppendLine(CleanTitle(item.Title));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Strips a leading "[domain:key]" tag from an inbox item title, for human-readable changelog lines.
    /// </summary>
    /// <param name="title">The raw item title.</param>
    /// <returns>The title without the leading tag, or the original title when there is none.</returns>
    internal static string CleanTitle(string title)
    {
        if (title.StartsWith('['))
        {
            // The tag must be followed by "] " with a space; "[a:b]Title" without one is returned
            // unchanged, and for "[a:b] Fix" the result is "Fix".
            var close = title.IndexOf("] ", StringComparison.Ordinal);
            if (close > 0)
            {
                return title[(close + 2)..];
            }
        }

        return title;
    }
}
