/*
 * Stores one focus slug per tenant, user and channel as a plain Redis string, which is read,
 * overwritten or deleted under a key built by the Key helper. Every operation goes through that
 * helper, so a scope without a storage user key fails before any Redis command is sent.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Plugin.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Focus;

/// <summary>
/// Redis-backed <see cref="IChannelFocusPin"/>.
///
/// Plain string value per <c>focus_pin:{tenant}:{user}:{channel}</c>
/// (<see cref="FocusKeys.ChannelPin"/>). SET overwrites, DEL removes. No expiry: a pin
/// persists until it is changed or cleared.
/// </summary>
public sealed class RedisChannelFocusPin : IChannelFocusPin
{
    private readonly IConnectionMultiplexer _redis;

    public RedisChannelFocusPin(IConnectionMultiplexer redis)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
    }

    public async Task<string?> GetAsync(
        ScopeContext scope, string channel, CancellationToken cancellationToken = default)
    {
        var value = await _redis.GetDatabase().StringGetAsync(Key(scope, channel));
        // A missing key and a stored blank or whitespace value are treated alike and return null,
        // so callers see no pin in either case.
        return value.HasValue && !string.IsNullOrWhiteSpace(value) ? value.ToString() : null;
    }

    public Task SetAsync(
        ScopeContext scope, string channel, string focusSlug,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(focusSlug);
        return _redis.GetDatabase().StringSetAsync(Key(scope, channel), focusSlug);
    }

    /// <summary>
    /// Deleting a key that does not exist does not throw, so clearing a channel that has no pin
    /// just does nothing.
    /// </summary>
    public Task ClearAsync(
        ScopeContext scope, string channel, CancellationToken cancellationToken = default)
        => _redis.GetDatabase().KeyDeleteAsync(Key(scope, channel));

    /// <summary>
    /// Tenant, channel and StorageUserKey must all be non-blank: a blank tenant or channel throws
    /// ArgumentException, and a blank user key throws InvalidOperationException.
    /// </summary>
    private static string Key(ScopeContext scope, string channel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scope.TenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        var user = scope.StorageUserKey;
        if (string.IsNullOrWhiteSpace(user))
        {
            throw new InvalidOperationException(
                "ScopeContext has no StorageUserKey — a channel focus pin cannot be keyed. " +
                "Pass an email via ScopeContext.FromAuthenticated.");
        }
        return FocusKeys.ChannelPin(scope.TenantId, user, channel);
    }
}
