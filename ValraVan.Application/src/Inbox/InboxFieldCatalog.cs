/*
 * Merges the fields of all registered sources into one list at construction and lets callers
 * filter it by source and content type; a null or blank filter is skipped rather than matching
 * nothing.
 */
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Application.Inbox;

/// <inheritdoc cref="IInboxFieldCatalog" />
public sealed class InboxFieldCatalog : IInboxFieldCatalog
{
    private readonly List<InboxCatalogField> _all;

    /// <summary>Composes the catalog from every registered <see cref="IInboxFieldSource"/>.</summary>
    public InboxFieldCatalog(IEnumerable<IInboxFieldSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        // GroupBy keeps first-seen order, so when two sources declare the same path only the one
        // enumerated first survives; paths differing only in case are both kept, since grouping is
        // ordinal while sorting ignores case.
        _all = sources
            .SelectMany(s => s.Fields.Select(f => new InboxCatalogField(s.Source, f)))
            .GroupBy(f => f.Path, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(f => f.Source, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<InboxCatalogField> All => _all;

    /// <inheritdoc />
    public IReadOnlyList<InboxCatalogField> Offer(string? source, string? contentType)
    {
        IEnumerable<InboxCatalogField> query = _all;
        if (!string.IsNullOrWhiteSpace(source))
            query = query.Where(f => string.Equals(f.Source, source, StringComparison.OrdinalIgnoreCase));
        // With AppliesTo ["example."], "example.release" matches but a bare "example" does not,
        // since it lacks the trailing dot.
        if (!string.IsNullOrWhiteSpace(contentType))
            query = query.Where(f => Applies(f.Field, contentType));
        return query.ToList();
    }

    // Empty AppliesTo = every type; a trailing dot = namespace-or-child prefix
    // ("example." also covers "example.release"); otherwise an exact type.
    private static bool Applies(InboxFieldDescriptor field, string contentType) =>
        field.AppliesTo.Count == 0
        || field.AppliesTo.Any(a =>
            a.EndsWith('.')
                ? contentType.StartsWith(a, StringComparison.OrdinalIgnoreCase)
                : string.Equals(a, contentType, StringComparison.OrdinalIgnoreCase));
}
