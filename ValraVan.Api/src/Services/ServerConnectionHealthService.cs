using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Health is cached per tenant, user and plugin key, so one user's probe result is never served to
/// another.
/// </summary>
public sealed class ServerConnectionHealthService : IUiConnectionHealthService
{
    private readonly IUiPluginCredentialTester _tester;
    private readonly IConnectionHealthCache _cache;
    private readonly PluginDetailScopeResolver _scope;

    public ServerConnectionHealthService(
        IUiPluginCredentialTester tester,
        IConnectionHealthCache cache,
        PluginDetailScopeResolver scope)
    {
        _tester = tester;
        _cache = cache;
        _scope = scope;
    }

    public async Task<UiConnectionHealth?> GetCachedAsync(
        string pluginKey, CancellationToken ct = default)
    {
        // Scope is resolved on every call; the token is not passed to ResolveAsync, so this step
        // cannot be cancelled.
        var scope = await _scope.ResolveAsync();
        if (scope is null)
            return null;
        return await _cache.GetAsync(scope.TenantId, scope.UserId, pluginKey, ct);
    }

    public async Task<UiConnectionHealth> GetOrProbeAsync(
        string pluginKey, CancellationToken ct = default)
    {
        var scope = await _scope.ResolveAsync();
        if (scope is null)
        {
            // Without a scope no probe runs and nothing is cached; this answer carries the
            // Unknown status with an authentication message.
            return new UiConnectionHealth(
                pluginKey,
                UiConnectionHealthStatus.Unknown,
                "Authentication required.",
                DateTime.UtcNow);
        }

        // Answer from cache when possible; the credential test is a live probe,
        // so it runs only on a cache miss and its result is then stored.
        var cached = await _cache.GetAsync(scope.TenantId, scope.UserId, pluginKey, ct);
        if (cached is not null)
            return cached;

        // A cache miss costs a live probe; concurrent misses for the same key may each probe and
        // each overwrite the cache.
        var result = await _tester.TestCredentialsAsync(pluginKey, ct);
        var health = Map(pluginKey, result);
        await _cache.SetAsync(scope.TenantId, scope.UserId, pluginKey, health, ct);
        return health;
    }

    private static UiConnectionHealth Map(string pluginKey, UiPluginCredentialTestResult r)
    {
        // An unsupported test is Unsupported whatever Success says; only supported tests are Healthy
        // or Unhealthy.
        var status = !r.Supported
            ? UiConnectionHealthStatus.Unsupported
            : r.Success
                ? UiConnectionHealthStatus.Healthy
                : UiConnectionHealthStatus.Unhealthy;

        // The timestamp is when the result was mapped, which for cached entries is the time of the
        // original probe.
        return new UiConnectionHealth(pluginKey, status, r.Detail, DateTime.UtcNow);
    }
}
