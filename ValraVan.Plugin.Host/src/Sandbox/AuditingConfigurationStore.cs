/*
 * Wraps an inner configuration store so that each data call (get, set, delete, exists, list,
 * get-all, set-many) is forwarded to the inner store and then adds one audit entry under the owned
 * plugin key. Each entry is tagged "config" and carries the operation name and whether the call
 * completed without throwing. Every one of these methods uses the same pattern: a flag starts
 * true, a bare catch clears it and rethrows, and the finally block writes the entry. A failed call
 * is therefore still logged, and the caller still sees the original exception. Subscribe passes
 * straight through and writes no entry.
 */
using ValraVan.Configuration.Abstractions;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// <see cref="IConfigurationStore"/> decorator that records every operation in the host's
/// <see cref="PluginCallAuditRing"/> before delegating to the inner store. Paired with
/// <see cref="NamespacedConfigurationStore"/> in the per-plugin wrapper stack — the audit
/// sits outside the namespacing layer so a plugin probing for a key in another plugin's
/// namespace is rejected inside the namespacing layer AND the attempt is logged here.
/// </summary>
public sealed class AuditingConfigurationStore : IConfigurationStore
{
    /// <summary>
    /// Resource value on every entry from this class, which sets configuration calls apart from the
    /// "credentials" entries in the same ring.
    /// </summary>
    private const string ResourceTag = "config";

    private readonly IConfigurationStore _inner;
    private readonly IPluginCallAuditRing _audit;
    /// <summary>
    /// Fixed per instance, so one wrapper files all of its entries under exactly one plugin.
    /// </summary>
    private readonly string _ownedPluginKey;

    public AuditingConfigurationStore(
        IConfigurationStore inner, IPluginCallAuditRing audit, string ownedPluginKey)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        // Rejects null, empty or whitespace-only keys, so no entry is ever filed under a blank
        // plugin key.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedPluginKey);
        _ownedPluginKey = ownedPluginKey;
    }

    public async Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
    {
        // Assumed true; only the catch below clears it, so cancellation or any exception from the
        // inner store records false.
        var ok = true;
        try
        {
            return await _inner.GetAsync(key, defaultValue, cancellationToken);
        }
        catch
        {
            ok = false;
            // A bare throw keeps the original exception and stack trace, and the finally block
            // runs before it leaves the method.
            throw;
        }
        finally
        {
            // Runs after the awaited inner call has finished or faulted, so the timestamp marks
            // completion, not the start of the call. An exception thrown here would replace the
            // pending result or exception.
            Record("get", ok);
        }
    }

    public async Task SetAsync<T>(
        string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            await _inner.SetAsync(key, value, expiry, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record("set", ok);
        }
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            return await _inner.DeleteAsync(key, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record("delete", ok);
        }
    }

    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            return await _inner.ExistsAsync(key, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record("exists", ok);
        }
    }

    public async Task<IReadOnlyList<string>> ListKeysAsync(
        string prefix, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            return await _inner.ListKeysAsync(prefix, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record("list", ok);
        }
    }

    public async Task<IReadOnlyDictionary<string, string?>> GetAllAsync(
        string prefix, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            return await _inner.GetAllAsync(prefix, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record("get-all", ok);
        }
    }

    public async Task SetManyAsync(
        IReadOnlyDictionary<string, string?> values,
        TimeSpan? expiry = null,
        CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            await _inner.SetManyAsync(values, expiry, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record("set-many", ok);
        }
    }

    public IDisposable Subscribe(string? keyPattern, Action<ConfigurationChangeEvent> onChange)
        => _inner.Subscribe(keyPattern, onChange);

    /// <summary>
    /// Every entry from this wrapper has an empty ScopeUserId, unlike the credential wrapper, which
    /// copies the caller's user id.
    /// </summary>
    private void Record(string operation, bool success)
        => _audit.Record(_ownedPluginKey, new PluginCallAuditEntry(
            TimestampUtc: DateTime.UtcNow,
            Resource: ResourceTag,
            Operation: operation,
            ScopeUserId: string.Empty,  // Configuration ops are key/value-shaped; no subject is recorded
            Success: success));
}
