/*
 * Keeps consent rules in an in-memory list mirrored to one JSON file. The constructor creates the
 * folder and loads the file once, dropping rules that have already expired. Each public read or
 * write takes a single-permit semaphore. Each write changes the list, rewrites the whole file,
 * releases the lock and then raises RulesChanged. Reads filter out expired rules at call time but
 * leave them in the list. The overloads that take userId and tenantId forward to the plain
 * methods, and matching never uses those two values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Consent;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// <see cref="IConsentStore"/> backed by a JSON file.
/// Thread-safe (internal locking). Entry-expiry is checked at read time.
/// Serialization format: Array of objects with fields:
///   pluginName, capability, operation, level, expiresAt.
/// </summary>
public sealed class FileConsentStore : IConsentStore, IDisposable
{
    /// <summary>
    /// Camel-case names for properties and enum values; load and save share these options, so a
    /// file written here reads back in the same shape.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOpts = new()
    {
        PropertyNamingPolicy       = JsonNamingPolicy.CamelCase,
        WriteIndented              = true,
        Converters                 = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string _filePath;
    /// <summary>
    /// Used as an async mutex; SemaphoreSlim is not reentrant, so no code may wait on it while
    /// already holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// LoadFromDisk and ReplaceUserRulesAsync replace this list outright; the other methods change
    /// it in place.
    /// </summary>
    private List<ConsentRule> _rules = [];

    /// <summary>
    /// The argument is the affected plugin name, or null after a bulk set, meaning any plugin may
    /// have changed; handlers run after the lock is released, so they can call back into the store.
    /// </summary>
    public event Action<string?>? RulesChanged;

    public FileConsentStore(string filePath)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        // The folder must exist before the first save; for "data/consent.json" this creates
        // "data", and nothing happens if it already exists.
        EnsureDirectory();
        LoadFromDisk();
    }

    private void EnsureDirectory()
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (dir is not null) Directory.CreateDirectory(dir);
    }

    private void LoadFromDisk()
    {
        // A missing file leaves the list empty; the first write creates the file.
        if (!File.Exists(_filePath)) return;
        try
        {
            var text = File.ReadAllText(_filePath);
            var loaded = JsonSerializer.Deserialize<List<ConsentRule>>(text, s_jsonOpts);
            // Deserialize returns null for the JSON literal null, which leaves the list empty;
            // rules that have expired are dropped here and so are left out of the next save.
            if (loaded is not null) _rules = [.. loaded.Where(r => !r.IsExpired)];
        }
        // A file that holds text but does not parse is not read as empty, or the next save would
        // overwrite every rule in it; the load fails and the file is left as it is.
        catch (JsonException ex) when (new FileInfo(_filePath).Length > 0)
        {
            throw new InvalidDataException($"Consent file '{_filePath}' is malformed; fix or remove it.", ex);
        }
        catch (JsonException) { _rules = []; }
    }

    private async Task SaveToDiskAsync(CancellationToken ct)
    {
        // Writes the whole list, including rules that have expired since load; callers hold the
        // lock, so the list cannot change while it is serialized.
        var json = JsonSerializer.Serialize(_rules, s_jsonOpts);
        await File.WriteAllTextAsync(_filePath, json, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ConsentRule>> GetRulesAsync(
        string pluginName, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A rule whose PluginName is null applies to every plugin and is returned for any
            // name; names compare case-insensitively, so "Foo" matches "foo". ToList hands back a
            // copy that stays valid after the lock is released.
            return _rules.Where(r => !r.IsExpired &&
                (r.PluginName is null ||
                 string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase))).ToList();
        }
        finally { _lock.Release(); }
    }

    public async Task SetRuleAsync(ConsentRule rule, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Replace exact duplicate (same plugin+capability+operation+operationString+source)
            _rules.RemoveAll(r =>
                string.Equals(r.PluginName, rule.PluginName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.Capability, rule.Capability, StringComparison.OrdinalIgnoreCase) &&
                r.Operation == rule.Operation &&
                string.Equals(r.OperationString, rule.OperationString, StringComparison.OrdinalIgnoreCase) &&
                r.Source == rule.Source);
            // The removal above leaves at most one rule per five-field key, and the new rule goes
            // to the end of the list.
            _rules.Add(rule);
            // If saving throws, for example on cancellation, the list is already changed and the
            // event is not raised.
            await SaveToDiskAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        RulesChanged?.Invoke(rule.PluginName);
    }

    public async Task<int> RemoveRuleAsync(
        string pluginName, string capability, PluginOperation? operation,
        CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        int removed;
        try
        {
            // Matches on plugin, capability and operation only, so it removes every rule for that
            // triple whatever its OperationString or Source; a null operation matches only rules
            // whose Operation is null.
            removed = _rules.RemoveAll(r =>
                string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase) &&
                r.Operation == operation);
            // The file is rewritten and the event raised even when removed is 0.
            await SaveToDiskAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        RulesChanged?.Invoke(pluginName);
        return removed;
    }

    public async Task<IReadOnlyList<ConsentRule>> ListAllAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try { return _rules.Where(r => !r.IsExpired).ToList(); }
        finally { _lock.Release(); }
    }

    public async Task SetBulkAsync(IEnumerable<ConsentRule> rules,
        CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Each incoming rule replaces any earlier rule with the same key, including one added
            // earlier in this batch, so of two duplicates in rules the later one wins; the whole
            // batch is saved once and raises a single event.
            foreach (var rule in rules)
            {
                _rules.RemoveAll(r =>
                    string.Equals(r.PluginName, rule.PluginName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Capability, rule.Capability, StringComparison.OrdinalIgnoreCase) &&
                    r.Operation == rule.Operation &&
                    string.Equals(r.OperationString, rule.OperationString, StringComparison.OrdinalIgnoreCase) &&
                    r.Source == rule.Source);
                _rules.Add(rule);
            }
            await SaveToDiskAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        RulesChanged?.Invoke(null);
    }

    // ── Per-user rule overloads ──────────────────────────────────────────────

    /// <inheritdoc />
    public Task<IReadOnlyList<ConsentRule>> GetRulesAsync(
        string pluginName, string? userId, string? tenantId, CancellationToken ct = default)
        => GetRulesAsync(pluginName, ct);

    /// <inheritdoc />
    public Task SetRuleAsync(ConsentRule rule, string? userId, string? tenantId, CancellationToken ct = default)
        => SetRuleAsync(rule, ct);

    /// <inheritdoc />
    public Task<int> RemoveRuleAsync(
        string pluginName, string capability, PluginOperation? operation,
        string? userId, string? tenantId, CancellationToken ct = default)
        => RemoveRuleAsync(pluginName, capability, operation, ct);

    /// <inheritdoc />
    public async Task<int> RemoveRuleAsync(
        string pluginName, string capability, PluginOperation? operation,
        string? operationString, ConsentRuleSource source,
        string? userId, string? tenantId, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        int removed;
        try
        {
            // Same five-field key as SetRuleAsync, so this removes exactly the rule a SetRuleAsync
            // with these values would have replaced.
            removed = _rules.RemoveAll(r =>
                string.Equals(r.PluginName, pluginName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.Capability, capability, StringComparison.OrdinalIgnoreCase) &&
                r.Operation == operation &&
                string.Equals(r.OperationString, operationString, StringComparison.OrdinalIgnoreCase) &&
                r.Source == source);
            await SaveToDiskAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        RulesChanged?.Invoke(pluginName);
        return removed;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ConsentRule>> ListAllAsync(
        string? userId, string? tenantId, CancellationToken ct = default)
        => ListAllAsync(ct);

    /// <inheritdoc />
    public Task SetBulkAsync(IEnumerable<ConsentRule> rules,
        string? userId, string? tenantId, CancellationToken ct = default)
        => SetBulkAsync(rules, ct);

    /// <inheritdoc />
    public async Task ReplaceUserRulesAsync(
        string? pluginName,
        string? userId,
        string? tenantId,
        Func<ConsentRule, bool> keepPredicate,
        IEnumerable<ConsentRule>? newRules = null,
        CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rules for which keepPredicate returns false are dropped across all plugins;
            // pluginName is used only for the event.
            _rules = _rules.Where(keepPredicate).ToList();
            // New rules are appended as given, with no key-based replacement, so any old rules
            // they should replace have to be excluded through keepPredicate.
            if (newRules is not null)
                _rules.AddRange(newRules);
            await SaveToDiskAsync(ct).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        RulesChanged?.Invoke(pluginName);
    }

    /// <summary>
    /// Once the semaphore is disposed, any later call that waits on it throws
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() => _lock.Dispose();
}
