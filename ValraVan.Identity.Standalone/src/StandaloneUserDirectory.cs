/*
 * Keeps per-user string attributes for the single-user workspace in an in-memory cache that is
 * filled lazily from one secret-provider blob and written back whole on every change. Role, email
 * and member queries answer from the pinned principal whatever user id is requested. The first
 * read or write loads the blob under a one-slot semaphore, and writes take the same semaphore, so
 * loading and persisting never overlap. Member creation, deletion and role changes throw
 * NotSupportedException.
 */
using ValraVan.Configuration.Abstractions;
using ValraVan.Identity.Abstractions;

namespace ValraVan.Identity.Standalone;

/// <summary>
/// The tenant users + tenant-role store for Standalone — every <c>IKeycloakAdminClient</c>
/// method. A Standalone workspace has exactly one person: the pinned principal.
/// User attributes persist via the workspace's secret provider.
/// </summary>
public sealed class StandaloneUserDirectory
    : IKeycloakAdminClient, IKeycloakUserAttributes, IKeycloakUserLookup, IKeycloakUserProfile, IKeycloakUserRoles, IKeycloakUserAdmin, IDisposable
{
    /// <summary>
    /// Joins user id and attribute key into one flat key in the stored blob; for example, ("u1",
    /// "theme") is saved as "u1", then this separator, then "theme".
    /// </summary>
    private const char Separator = '\u001F';

    private readonly StandalonePrincipalOptions _principal;
    private readonly ISecretProvider _secrets;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string, string), string> _cache = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private volatile bool _loaded;

    public StandaloneUserDirectory(StandalonePrincipalOptions principal, ISecretProvider secrets)
    {
        _principal = principal ?? throw new ArgumentNullException(nameof(principal));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
    }

    public void Dispose() => _writeLock.Dispose();

    /// <summary>
    /// One blob under the pinned user's path holds attributes for every user id passed in, not only
    /// the pinned one.
    /// </summary>
    private string AttributesPath => $"standalone/users/{_principal.UserId}/attributes";

    public async Task<string?> GetUserAttributeAsync(string userId, string key, CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        return _cache.TryGetValue((userId, key), out var v) ? v : null;
    }

    public async Task SetUserAttributeAsync(string userId, string key, string? value, CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        // Loading must finish before this wait, because EnsureLoadedAsync takes the same
        // non-reentrant semaphore and would never return if the lock were already held.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _cache[(userId, key)] = value!;
            // Persisting writes a snapshot of the whole cache, so each set rewrites every stored
            // attribute, not only the changed one.
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<string?> GetUserIdByAttributeAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        // Scans every entry using ordinal matching; if several users share the value, whichever
        // entry the dictionary enumerates first is returned.
        foreach (var kv in _cache)
        {
            if (string.Equals(kv.Key.Item2, key, StringComparison.Ordinal) &&
                string.Equals(kv.Value, value, StringComparison.Ordinal))
                return kv.Key.Item1;
        }
        return null;
    }

    public Task<string?> GetUserEmailAsync(string userId, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(_principal.Email);

    public Task<IReadOnlyList<string>> GetUserRealmRolesAsync(string userId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_principal.EffectiveRoles);
    }

    public Task<IReadOnlyList<KeycloakMember>> ListMembersAsync(int max = 200, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<KeycloakMember>>(new[] { new KeycloakMember(
            _principal.UserId, _principal.Email, _principal.Email, true, _principal.EffectiveRoles) });

    public Task<string> CreateMemberAsync(string email, string temporaryPassword, IReadOnlyList<string> realmRoles, CancellationToken ct = default)
        => throw new NotSupportedException("Standalone single-user mode has no realm — members cannot be created.");

    public Task SetRealmRoleAsync(string userId, string role, bool granted, CancellationToken ct = default)
        => throw new NotSupportedException("Standalone single-user mode has a single admin principal — roles are fixed.");

    public Task DeleteMemberAsync(string userId, CancellationToken ct = default)
        => throw new NotSupportedException("Standalone single-user mode has no realm — members cannot be deleted.");

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Double-checked: the volatile flag skips the semaphore after the first load, and the
        // second check stops a caller that queued during loading from reading the blob again.
        if (_loaded) return;
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            var blob = await _secrets.GetSecretAsync<Dictionary<string, string>>(AttributesPath, ct).ConfigureAwait(false);
            if (blob is not null)
            {
                foreach (var kv in blob)
                {
                    // Splits at the first separator; sep > 0 skips keys with no separator or an
                    // empty user id, and everything after it, even further separators, becomes the
                    // attribute key.
                    var sep = kv.Key.IndexOf(Separator, StringComparison.Ordinal);
                    if (sep > 0)
                        _cache[(kv.Key[..sep], kv.Key[(sep + 1)..])] = kv.Value;
                }
            }
            _loaded = true;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private Task PersistAsync(CancellationToken ct)
    {
        var blob = _cache.ToDictionary(kv => $"{kv.Key.Item1}{Separator}{kv.Key.Item2}", kv => kv.Value, StringComparer.Ordinal);
        return _secrets.SetSecretAsync(AttributesPath, blob, ct);
    }
}
