using System.Collections.Concurrent;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// The default focus of a user scope: stored under the identity-bound slug
/// <c>_default:{storageUserKey}</c> and created empty on first reference.
/// </summary>
public sealed class DefaultFocusProvider(IServiceScopeFactory scopes, IDefaultFocusOwnerRegistry owners) : IDefaultFocusProvider
{
    public string GetStorageSlug(ScopeContext scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return $"_default:{scope.StorageUserKey}";
    }

    public async Task MaterializeAsync(ScopeContext scope, CancellationToken cancellationToken = default)
    {
        var slug = GetStorageSlug(scope);
        await using var serviceScope = scopes.CreateAsyncScope();
        var store = serviceScope.ServiceProvider.GetRequiredService<IFocusCoherenceStore>();
        if (string.IsNullOrEmpty(await store.GetFocusJsonAsync(slug, cancellationToken).ConfigureAwait(false)))
        {
            var empty = JsonSerializer.Serialize(new
            {
                focusKey = slug,
                focusText = DefaultFocusDisplay.DefaultLabel,
                status = "active",
                createdAt = DateTime.UtcNow,
                ownerUserId = scope.UserId,
            });
            await store.SetFocusJsonAsync(slug, empty, cancellationToken).ConfigureAwait(false);
            await store.AddToFocusIndexAsync(slug, cancellationToken).ConfigureAwait(false);
        }

        await owners.RegisterAsync(scope, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// The owners of default focuses, per tenant, as registered while this process runs.
/// </summary>
public sealed class DefaultFocusOwnerRegistry : IDefaultFocusOwnerRegistry
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DefaultFocusOwner>> _byTenant = new(StringComparer.Ordinal);

    public Task RegisterAsync(ScopeContext scope, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var owners = _byTenant.GetOrAdd(scope.TenantId ?? string.Empty, _ => new(StringComparer.Ordinal));
        owners[scope.StorageUserKey] = new DefaultFocusOwner(scope.UserId, scope.Email ?? string.Empty, scope.StorageUserKey);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<DefaultFocusOwner>> ListOwnersAsync(string tenantId, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<DefaultFocusOwner>>(
            _byTenant.TryGetValue(tenantId ?? string.Empty, out var owners)
                ? owners.Values.OrderBy(o => o.StorageUserKey, StringComparer.Ordinal).ToList()
                : []);
}

/// <summary>
/// The focus a channel request works in: the channel's pin when one is set, else the focus the
/// request itself names, else none (the caller then uses the user's default focus).
/// </summary>
public sealed class ChannelFocusResolver(IChannelFocusPin pins) : IChannelFocusResolver
{
    public async Task<string?> ResolveAsync(ScopeContext scope, string channel, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        var pinned = await pins.GetAsync(scope, channel, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(pinned)) return pinned;
        return string.IsNullOrWhiteSpace(scope.FocusKey) ? null : scope.FocusKey;
    }
}
