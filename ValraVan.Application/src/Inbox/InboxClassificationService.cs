using System.Text.Json;
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Taxonomy.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Default <see cref="IInboxClassificationService"/>. Holds one <see cref="IInboxClassifier"/>
/// per <see cref="IInboxClassifier.Source"/>; for unknown sources it returns an empty tag array
/// (the inbox row still exists, just without canonical classification).
/// </summary>
public sealed class InboxClassificationService : IInboxClassificationService
{
    private static readonly Regex SlugChars = new("[^a-z0-9]+", RegexOptions.Compiled);

    private readonly Dictionary<string, IInboxClassifier> _classifiers;
    private readonly ITaxonomyRegistry _registry;
    private readonly ILogger<InboxClassificationService> _logger;

    public InboxClassificationService(
        IEnumerable<IInboxClassifier> classifiers,
        ITaxonomyRegistry registry,
        ILogger<InboxClassificationService> logger)
    {
        // Sources compare case-insensitively, so "Mail" and "mail" claim the same slot.
        _classifiers = new Dictionary<string, IInboxClassifier>(StringComparer.OrdinalIgnoreCase);

        foreach (IInboxClassifier c in classifiers)
        {
            if (_classifiers.TryGetValue(c.Source, out IInboxClassifier? existing))
            {
                // Two plugins claiming the same Source is almost certainly an install
                // mistake. Fail fast — silently picking one would be a foot-gun.
                if (existing.GetType() != c.GetType())
                {
                    throw new InvalidOperationException(
                        $"Conflicting inbox classifiers for Source '{c.Source}': " +
                        $"{existing.GetType().Name} and {c.GetType().Name} both claim it.");
                }
                continue;   // same type re-registered — fine
            }
            _classifiers[c.Source] = c;
        }

        _registry = registry;
        _logger = logger;
    }

    public IReadOnlyList<string> Classify(string source, JsonDocument contentJson)
    {
        if (!_classifiers.TryGetValue(source, out IInboxClassifier? classifier))
            return Array.Empty<string>();

        IReadOnlyList<string> natives = classifier.ExtractNativeTerms(contentJson);
        if (natives.Count == 0)
            return Array.Empty<string>();

        var canonical = new List<string>(natives.Count);
        foreach (string native in natives)
        {
            if (string.IsNullOrWhiteSpace(native)) continue;
            // A registry hit is used as is; only unmapped terms extend the vocabulary.
            string? c = _registry.Resolve(source, native);
            if (c is null)
            {
                // Slugging example: "Video Clip!" becomes "video-clip".
                c = Slugify(native);
                if (string.IsNullOrEmpty(c)) continue;   // term had no [a-z0-9] — nothing to register
                // Registering the new mapping lets later calls for the same native term resolve
                // through the registry without slugging again.
                _registry.RegisterFromManifest(source,
                    new Dictionary<string, List<string>> { [c] = [native] });
                _logger.LogInformation(
                    "InboxClassification auto-extended taxonomy: source={Source} native={Native} canonical={Canonical}",
                    source, native, c);
            }
            canonical.Add(c);
        }
        // Different natives can map to one canonical tag; duplicates are removed
        // case-insensitively, keeping first-seen order.
        return canonical.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Lowercases the term and collapses every run of characters outside [a-z0-9]
    /// into a single hyphen, trimming hyphens at both ends — canonical_tags values
    /// are inbox facet path literals like "video" or "image".
    /// </summary>
    public static string Slugify(string s)
    {
        string lower = s.ToLowerInvariant();
        // Lowercasing first means uppercase letters survive as letters; non-ASCII letters still
        // fall outside [a-z0-9] and become hyphens.
        string dashed = SlugChars.Replace(lower, "-");
        return dashed.Trim('-');
    }
}
