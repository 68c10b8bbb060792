using System.Collections.Frozen;
using System.Security.Cryptography;
using System.Text;
using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// Static-plus-plugin assembly behind <see cref="IActionCatalog"/> (ADR-0048 §D2). Providers enumerate
/// once into a FROZEN map (id → top-rank descriptor; on equal rank the first one seen is kept); readers
/// read an atomically published frozen dictionary with NO lock, so a reader in flight keeps serving its
/// old catalog while a reassembly builds and publishes a new one. REBUILD EDITS A NEW DICTIONARY, NEVER
/// THE PUBLISHED ONE.
/// </summary>
public sealed class ActionCatalog : IActionCatalog, IActionCatalogProvenance
{
    private readonly IReadOnlyList<IActionProvider> _providers;
    /// <summary>
    /// Replaced only by reference under the rebuild lock; never mutated after publish.
    /// </summary>
    private FrozenDictionary<string, ActionDescriptor> _byId;
    private IReadOnlyList<ActionWithProvenance> _withProvenance;
    private string _fingerprint;
    private readonly object _rebuildLock = new();

    /// <inheritdoc/>
    public event EventHandler Changed;

    public ActionCatalog(IEnumerable<IActionProvider> providers)
    {
        _providers = providers.ToList();
        // The constructor publishes without Changed, so subscribers only hear about rebuilds.
        var build = Build(_providers);
        _byId = build.ById;
        _withProvenance = build.WithProvenance;
        _fingerprint = Fingerprint(_byId);
    }

    /// <inheritdoc/>
    public void Rebuild()
    {
        var changed = false;
        lock (_rebuildLock)
        {
            // Building happens inside the lock so two concurrent rebuilds cannot publish out of
            // order or leave the fingerprint out of step with the map.
            var (fresh, freshWithProv) = Build(_providers);
            var fingerprint = Fingerprint(fresh);
            changed = !string.Equals(_fingerprint, fingerprint, StringComparison.Ordinal);
            // Atomic publish: edit-a-new-dictionary, swap by volatile reference — readers never see a torn catalog (ADR-0048 §D2).
            Volatile.Write(ref _byId, fresh);
            Volatile.Write(ref _withProvenance, freshWithProv);
            // The fingerprint is only read under the lock, so it needs no volatile write.
            _fingerprint = fingerprint;
        }

        // Raised outside the lock, and only on a REAL change, so a no-op re-assembly notifies nobody.
        if (changed)
            Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <inheritdoc/>
    public IReadOnlyList<ActionWithProvenance> ListWithProvenance() =>
        Volatile.Read(ref _withProvenance);

    /// <inheritdoc/>
    public IReadOnlyList<ActionDescriptor> ListAll() => Volatile.Read(ref _byId).Values.ToList();

    /// <inheritdoc/>
    public IReadOnlyList<ActionDescriptor> Query(
        ActionBinding? binding = null, ActionIntent? intent = null, string source = null)
    {
        var snapshot = Volatile.Read(ref _byId);
        var result = snapshot.Values.Where(a =>
                (!binding.HasValue || a.Binding == binding.Value) &&
                (!intent.HasValue || a.Intent == intent.Value) &&
                (source == null || a.Id.StartsWith(source + ":", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return result;
    }

    /// <inheritdoc/>
    public ActionDescriptor TryGet(string id) =>
        Volatile.Read(ref _byId).GetValueOrDefault(id);

    /// <summary>Enumerate all providers → one frozen map + the provenance-carrying list, collision ties resolved top-rank.</summary>
    private static (FrozenDictionary<string, ActionDescriptor> ById, IReadOnlyList<ActionWithProvenance> WithProvenance) Build(
        IReadOnlyList<IActionProvider> providers)
    {
        // Order-independence after nondeterministic discovery: duplicate registrations do not affect the winning catalog.
        var seenProviders = new HashSet<(Type, ActionProviderRank)>();
        // Ids are compared case-insensitively, so "core:Webhook" and "core:webhook" collide and
        // resolve by rank.
        var map = new Dictionary<string, (ActionProviderRank Rank, ActionDescriptor Action)>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in providers)
        {
            // A second instance of the same provider type and rank is skipped entirely; a
            // same-type provider with a different rank still contributes.
            if (!seenProviders.Add((provider.GetType(), provider.Rank)))
                continue;

            foreach (var action in provider.Provide())
            {
                // Resolve same-Id conflicts deterministically by provider rank rather than by provider enumeration order.
                if (!map.TryGetValue(action.Id, out var existing) || (int)existing.Rank < (int)provider.Rank)
                    map[action.Id] = (provider.Rank, action);
                // Same id & different schema etc. → higher provider rank wins silently.
            }
        }

        var frozen = map.ToFrozenDictionary(kv => kv.Key, kv => kv.Value.Action, StringComparer.OrdinalIgnoreCase);
        // Provenance keeps the winning rank per id, in dictionary order, which is not guaranteed
        // stable.
        var provenance = map.Select(kv => new ActionWithProvenance(kv.Value.Action, kv.Value.Rank)).ToList();
        return (frozen, provenance);
    }

    /// <summary>Order-independent fingerprint over the FULL descriptor, so a Notifies, Title or Description edit counts as a change, not just a schema/binding change.</summary>
    private static string Fingerprint(FrozenDictionary<string, ActionDescriptor> dict)
    {
        var sb = new StringBuilder();
        // Ordinal ordering by id makes the hash independent of map order; ids differing only in
        // case cannot both be present.
        foreach (var d in dict.Values.OrderBy(d => d.Id, StringComparer.Ordinal))
            sb.Append(d.Id).Append('|').Append((int)d.Binding).Append('|').Append((int)d.Intent).Append('|')
              .Append(d.Destructive ? '1' : '0').Append('|').Append(d.Idempotent ? '1' : '0').Append('|')
              .Append((int)d.CostClass).Append('|').Append(d.SchemaHash).Append('|')
              .Append(d.Notifies.Count).Append(':').Append(string.Join(",", d.Notifies)).Append('|')
              .Append((d.Title ?? string.Empty).Length).Append(':').Append(d.Title).Append('|')
              .Append((d.Description ?? string.Empty).Length).Append(':').Append(d.Description).Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
