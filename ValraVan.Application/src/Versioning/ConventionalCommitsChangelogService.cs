/*
 * Builds a Markdown changelog for a work unit. It fetches the resolved inbox items since an
 * optional cutoff and sorts each one into breaking, feature, fix or other by reading its cleaned
 * title as a Conventional Commits subject. It then writes one '## ' section per non-empty group,
 * always in that fixed order. Classify and AppendSection both pass the title through
 * VersionChangelogService.CleanTitle, so the grouping and the printed bullet see the same text.
 * The result has trailing whitespace trimmed, or is empty when nothing was fetched.
 */
using System.Text;
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Inbox;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Versioning;

/// <summary>
/// The <c>conventional-commits</c> changelog strategy: derives a Conventional-Commits changelog from
/// the work unit's resolved items since the cutoff, grouped by commit <b>type</b> —
/// <see cref="CcGroup.Breaking">breaking</see> (a <c>!</c> marker), <c>feat</c>, <c>fix</c>, then
/// <c>other</c>. Empty when nothing was resolved since the cutoff.
/// </summary>
public sealed partial class ConventionalCommitsChangelogService : IVersionChangelogService
{
    private readonly IInboxService _inbox;
    private readonly ILogger<ConventionalCommitsChangelogService> _logger;

    public ConventionalCommitsChangelogService(
        IInboxService inbox, ILogger<ConventionalCommitsChangelogService> logger)
    {
        _inbox = inbox;
        _logger = logger;
    }

    /// <inheritdoc />
    public string Source => "conventional-commits";

    // A Conventional-Commits subject opener — type, optional scope, optional '!', then ':' — matched
    // against the cleaned title.
    [GeneratedRegex(@"(?<type>[a-zA-Z]+)(?:\([^)]*\))?(?<bang>!)?:", RegexOptions.CultureInvariant)]
    private static partial Regex CcSubjectRegex();

    /// <inheritdoc />
    public async Task<string> DeriveAsync(
        string workUnitId, DateTime? sinceUtc, ScopeContext scope, CancellationToken ct = default)
    {
        IReadOnlyList<InboxResolvedItem> merged =
            await VersionChangelogService.FetchResolvedAsync(_inbox, workUnitId, sinceUtc, scope, ct).ConfigureAwait(false);
        // With no items every section would be skipped anyway and the result would still be empty;
        // returning here also skips the debug log.
        if (merged.Count == 0)
        {
            return string.Empty;
        }

        var breaking = new List<InboxResolvedItem>();
        var feats = new List<InboxResolvedItem>();
        var fixes = new List<InboxResolvedItem>();
        var other = new List<InboxResolvedItem>();
        // Each item goes into exactly one list and keeps, within that list, the order in which
        // FetchResolvedAsync returned it.
        foreach (InboxResolvedItem item in merged)
        {
            switch (Classify(item.Title))
            {
                case CcGroup.Breaking: breaking.Add(item); break;
                case CcGroup.Feature: feats.Add(item); break;
                case CcGroup.Fix: fixes.Add(item); break;
                default: other.Add(item); break;
            }
        }

        var sb = new StringBuilder();
        AppendSection(sb, "⚠ Breaking changes", breaking);
        AppendSection(sb, "Features", feats);
        AppendSection(sb, "Fixes", fixes);
        AppendSection(sb, "Other", other);
        _logger.LogDebug(
            "CC changelog for {WorkUnit} since {Since}: {Breaking} breaking, {Features} features, {Fixes} fixes, {Other} other",
            workUnitId, sinceUtc, breaking.Count, feats.Count, fixes.Count, other.Count);
        // TrimEnd drops the blank line that AppendSection writes after the last non-empty section,
        // along with that section's final line break.
        return sb.ToString().TrimEnd();
    }

    private static CcGroup Classify(string? title)
    {
        string cleaned = VersionChangelogService.CleanTitle(title);
        // The pattern is not anchored, so the opener can appear anywhere in the cleaned title; for
        // example, 'Merge feat(api)!: drop v1' still matches with type 'feat' and a bang.
        Match m = CcSubjectRegex().Match(cleaned);
        if (!m.Success)
        {
            return CcGroup.Other;
        }

        // A '!' outranks the type, so 'fix!: x' and 'chore!: x' are both grouped as breaking.
        if (m.Groups["bang"].Success)
        {
            return CcGroup.Breaking;
        }

        // The type is compared case-insensitively, so 'FEAT: x' counts as a feature; any other
        // type, such as 'docs' or 'chore', falls to Other.
        return m.Groups["type"].Value.ToLowerInvariant() switch
        {
            "feat" => CcGroup.Feature,
            "fix" => CcGroup.Fix,
            _ => CcGroup.Other,
        };
    }

    /// <summary>
    /// Writes '## title', one '- ' bullet per item with its cleaned title, then a blank line; an
    /// empty group writes nothing, so no bare heading appears.
    /// </summary>
    private static void AppendSection(StringBuilder sb, string title, List<InboxResolvedItem> items)
    {
        if (items.Count == 0)
        {
            return;
        }

        sb.Append("## ").AppendLine(title);
        foreach (InboxResolvedItem item in items)
        {
            sb.Append("- ").AppendLine(VersionChangelogService.CleanTitle(item.Title));
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Used only to route items into lists; this class never compares the numeric order of these
    /// members.
    /// </summary>
    private enum CcGroup
    {
        Other, // a non-CC title, or a CC type other than feat/fix
        Fix,
        Feature,
        Breaking, // a '!' marker
    }
}
