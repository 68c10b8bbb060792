/*
 * Wraps an inner credential resolver so that get, set, delete, exists and list each forward to the
 * inner resolver and then add one audit entry under the owned plugin key. Each entry is tagged
 * "credentials" and carries the operation name, the user id from the call's scope context, and
 * whether the call completed without throwing. The flag, rethrowing catch and finally-block
 * recording match the configuration auditor, so any exception from the inner resolver is logged
 * with success false and still reaches the caller. The two cache-invalidation methods pass
 * straight through and write no entry.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// <see cref="IUserCredentialResolver"/> decorator that records every operation in the
/// host's <see cref="PluginCallAuditRing"/> before delegating to the inner resolver. The
/// resolver itself enforces the per-plugin <c>pluginName</c> check that confines a plugin
/// to its own credential bundles; the auditor records both successes AND denials so a
/// rogue plugin's probing attempts are visible in the admin view.
/// </summary>
public sealed class AuditingUserCredentialResolver : IUserCredentialResolver
{
    private const string ResourceTag = "credentials";

    private readonly IUserCredentialResolver _inner;
    private readonly IPluginCallAuditRing _audit;
    /// <summary>
    /// Entries are filed under this fixed key, not under the pluginName argument, so a call naming
    /// another plugin's bundle still shows up in this plugin's audit.
    /// </summary>
    private readonly string _ownedPluginKey;

    public AuditingUserCredentialResolver(
        IUserCredentialResolver inner, IPluginCallAuditRing audit, string ownedPluginKey)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedPluginKey);
        _ownedPluginKey = ownedPluginKey;
    }

    public async Task<T> GetAsync<T>(
        ScopeContext context, string pluginName, CancellationToken cancellationToken = default)
        where T : class, new()
    {
        var ok = true;
        try
        {
            return await _inner.GetAsync<T>(context, pluginName, cancellationToken);
        }
        catch
        {
            // Any exception, cancellation included, marks the entry as failed before it is
            // rethrown.
            ok = false;
            throw;
        }
        finally
        {
            // Uses the context passed to this call, so the recorded user id matches the scope the
            // call was made for.
            Record(context, "get", ok);
        }
    }

    public async Task SetAsync<T>(
        ScopeContext context, string pluginName, T credentials,
        CancellationToken cancellationToken = default) where T : class
    {
        var ok = true;
        try
        {
            await _inner.SetAsync(context, pluginName, credentials, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record(context, "set", ok);
        }
    }

    public async Task DeleteAsync(
        ScopeContext context, string pluginName, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            await _inner.DeleteAsync(context, pluginName, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record(context, "delete", ok);
        }
    }

    public async Task<bool> ExistsAsync(
        ScopeContext context, string pluginName, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            return await _inner.ExistsAsync(context, pluginName, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record(context, "exists", ok);
        }
    }

    public async Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(
        ScopeContext context, CancellationToken cancellationToken = default)
    {
        var ok = true;
        try
        {
            return await _inner.ListConfiguredPluginsAsync(context, cancellationToken);
        }
        catch
        {
            ok = false;
            throw;
        }
        finally
        {
            Record(context, "list", ok);
        }
    }

    /// <summary>
    /// Neither invalidation method is audited; both go straight to the inner resolver.
    /// </summary>
    public void InvalidateCache(ScopeContext context, string pluginName)
        => _inner.InvalidateCache(context, pluginName);

    public void InvalidateUserCache(ScopeContext context) => _inner.InvalidateUserCache(context);

    /// <summary>
    /// A null UserId becomes an empty string, the same value the configuration wrapper writes for
    /// every entry.
    /// </summary>
    private void Record(ScopeContext context, string operation, bool success)
        => _audit.Record(_ownedPluginKey, new PluginCallAuditEntry(
            TimestampUtc: DateTime.UtcNow,
            Resource: ResourceTag,
            Operation: operation,
            ScopeUserId: context.UserId ?? string.Empty,
            Success: success));
}
