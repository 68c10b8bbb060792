using ValraVan.Plugin.Abstractions;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// AF-5.05d Layer 3 — wraps the host's <see cref="IUserCredentialResolver"/>
/// and forbids cross-plugin credential reads at the API boundary.
///
/// SEM-14 updated 2026-05-13: <see cref="IUserCredentialResolver"/> is now a
/// cookie-backed, string-typed, user-keyed contract — no <c>ISecretStore</c>,
/// no ambient user-id admission. The per-user master key lives in the browser
/// cookie, not the server, so there is no server-side secret-store
/// proxy-filtering to do anymore. This decorator <b>remains</b> meaningful: it
/// still asserts the plugin only reads / writes / enumerates its OWN
/// credential file (<c>{pluginKey}.credentials.enc</c>) — i.e. it blocks one
/// plugin from enumerating another plugin's config files (its capability
/// manifest, its geometry hooks) by supplying a foreign <c>pluginKey</c> and
/// leaning on ambient <c>context.UserId</c>. Cryptographic isolation between
/// users is the cookie's job (RC-006-reaffirmed, OD-30), not this decorator's.
///
/// <para>Strict per-plugin scoping. On every method that takes a
/// <c>pluginKey</c>, the decorator asserts the supplied key matches the
/// declared plugin's manifest.Key (case-insensitive). Mismatches throw
/// <see cref="PluginNamespaceViolationException"/> with
/// <see cref="PluginNamespaceViolationException.OwnedKey"/> =
/// <c>{pluginKey}</c> and
/// <see cref="PluginNamespaceViolationException.RequestedKey"/> = the
/// caller's attempted key.</para>
///
/// <para><b>The underlying JSON resolver already auto-scopes</b> by
/// <c>context.UserId</c> when reading/writing from <c>{pluginKey}.credentials.enc</c>.
/// So a plugin <i>can</i> already only see its own user's file. This
/// decorator's job is purely to prevent the plugin from enumerating
/// <i>other plugins'</i> files — which it could do by supplying a foreign
/// <c>pluginKey</c> and leaning on the ambient <c>UserId</c>. With the hook
/// disabled, the resolver still auto-scoped reads but a plugin could call
/// <c>wrapper.SetAsync("OtherPluginKey", creds, ctx)</c> to overwrite another
/// plugin's config under the user's directory. Disabling the hook turns
/// into a namespace bypass.</para>
/// </summary>
public sealed class NamespacedUserCredentialResolver : IUserCredentialResolver
{
    /// <summary>
    /// The key every call is forwarded with; callers' plugin names are only checked against it,
    /// never passed through.
    /// </summary>
    private readonly IUserCredentialResolver _inner;
    private readonly string _ownedPluginKey;

    public NamespacedUserCredentialResolver(
        IUserCredentialResolver inner,
        string ownedPluginKey)
    {
        // Rejecting a blank key here matters because the assertion below lets empty requests
        // through and forwards this key instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedPluginKey);
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _ownedPluginKey = ownedPluginKey;
    }

    public Task<T> GetAsync<T>(
        ScopeContext context,
        string pluginName,
        CancellationToken cancellationToken = default) where T : class, new()
    {
        // The owned key, not pluginName, goes to the inner resolver, so a differently cased but
        // matching name still reaches the same file.
        AssertOwn(pluginName, "GetAsync");
        return _inner.GetAsync<T>(context, _ownedPluginKey, cancellationToken);
    }

    public Task SetAsync<T>(
        ScopeContext context,
        string pluginName,
        T credentials,
        CancellationToken cancellationToken = default) where T : class
    {
        AssertOwn(pluginName, "SetAsync");
        return _inner.SetAsync(context, _ownedPluginKey, credentials, cancellationToken);
    }

    public Task DeleteAsync(
        ScopeContext context,
        string pluginName,
        CancellationToken cancellationToken = default)
    {
        AssertOwn(pluginName, "DeleteAsync");
        return _inner.DeleteAsync(context, _ownedPluginKey, cancellationToken);
    }

    public Task<bool> ExistsAsync(
        ScopeContext context,
        string pluginName,
        CancellationToken cancellationToken = default)
    {
        AssertOwn(pluginName, "ExistsAsync");
        return _inner.ExistsAsync(context, _ownedPluginKey, cancellationToken);
    }

    /// <summary>
    /// Returns at most one entry: the owned key when it exists for this user, otherwise an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(
        ScopeContext context,
        CancellationToken cancellationToken = default)
    {
        // The inner ListConfiguredPluginsAsync(context) enumerates EVERY
        // *.credentials.enc file under the calling user's directory, which
        // is every plugin's (because credentials live at the user level, not
        // the plugin level). Report ONLY this decorator's own plugin key —
        // never expose anyone else's existence.
        var all = await _inner.ExistsAsync(context, _ownedPluginKey, cancellationToken)
            ? new[] { _ownedPluginKey }
            : Array.Empty<string>();
        return all;
    }

    public void InvalidateCache(ScopeContext context, string pluginName)
    {
        AssertOwn(pluginName, "InvalidateCache");
        _inner.InvalidateCache(context, _ownedPluginKey);
    }

    /// <summary>
    /// There is no whole-user invalidation on the inner resolver from here; only this plugin's
    /// cache entry is dropped.
    /// </summary>
    public void InvalidateUserCache(ScopeContext context)
    {
        // A whole-user cache wipe would affect ALL plugins under this user,
        // so the request is narrowed to this decorator's own plugin key.
        _inner.InvalidateCache(context, _ownedPluginKey);
    }

    private void AssertOwn(string requested, string operation)
    {
        // A null or empty name passes without a throw and the call is still redirected to the
        // owned key.
        if (string.IsNullOrEmpty(requested)) return;
        // Case-insensitive, so "Foo" and "foo" count as the same plugin.
        if (!string.Equals(requested, _ownedPluginKey, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginNamespaceViolationException(
                _ownedPluginKey,
                requested,
                operation);
        }
    }
}
