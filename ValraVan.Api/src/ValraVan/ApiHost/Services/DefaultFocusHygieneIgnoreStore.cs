using System.Collections.Concurrent;
using ValraVan.Application.Abstractions.Focus;

namespace ValraVan.Api.Services;

/// <summary>
/// In-process ignore list for default-focus hygiene, keyed by tenant, storage user key and
/// signature. A TTL is accepted and not applied: entries last for the life of the process.
/// </summary>
public sealed class DefaultFocusHygieneIgnoreStore : IDefaultFocusHygieneIgnoreStore
{
    private readonly ConcurrentDictionary<(string Tenant, string User, string Signature), bool> _ignored = new();

    public Task<bool> IsIgnoredAsync(string tenantId, string storageUserKey, string signature, CancellationToken ct = default)
        => Task.FromResult(!string.IsNullOrWhiteSpace(signature) && _ignored.ContainsKey((tenantId, storageUserKey, signature)));

    public Task IgnoreAsync(string tenantId, string storageUserKey, string signature, TimeSpan? ttl, CancellationToken ct = default)
    {
        if (!string.IsNullOrWhiteSpace(signature)) _ignored[(tenantId, storageUserKey, signature)] = true;
        return Task.CompletedTask;
    }
}
