using ValraVan.Configuration.Abstractions;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// This instance's federation identity, kept in the secret store at <see cref="SecretPath"/> as its two
/// seeds with generation and creation time. Created on first use and then held for the process.
/// </summary>
public sealed class FederationIdentityProvider(ISecretProvider secrets, TimeProvider clock, ILogger<FederationIdentityProvider> logger)
    : IFederationIdentityProvider
{
    /// <summary>Where the identity seeds are stored.</summary>
    public const string SecretPath = "federation/identity";

    private readonly SemaphoreSlim _gate = new(1, 1);
    private IdentityKeyPair? _key;

    /// <inheritdoc />
    public async Task<IdentityKeyPair> GetAsync(CancellationToken ct = default)
    {
        if (_key is { } held) return held;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_key is not null) return _key;
            var stored = await secrets.GetSecretAsync<StoredIdentity>(SecretPath, ct).ConfigureAwait(false);
            if (stored is { Seeds.Length: > 0 })
            {
                var seeds = IdentitySecrets.Parse(Convert.FromBase64String(stored.Seeds));
                return _key = seeds.ToKeyPair(stored.Generation, stored.CreatedAt);
            }

            var created = IdentityKeyPair.Create(clock.GetUtcNow());
            await secrets.SetSecretAsync(SecretPath, new StoredIdentity
            {
                Seeds = Convert.ToBase64String(IdentitySecrets.Of(created).Serialize()),
                Generation = created.Generation,
                CreatedAt = created.CreatedAt,
            }, ct).ConfigureAwait(false);
            logger.LogInformation("Created this instance's federation identity {Fingerprint}", created.Fingerprint);
            return _key = created;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The stored form of the identity.</summary>
    public sealed class StoredIdentity
    {
        public string Seeds { get; set; } = string.Empty;
        public int Generation { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
    }
}
