using System.Collections.Concurrent;
using System.Security.Cryptography;
using ValraVan.Plugin.Abstractions;
using ValraVan.Identity.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Resolves Telegram <see cref="TelegramRuntimeOptions"/> from a per-user
/// credential provider and plugin configuration, with a fallback to the legacy
/// <see cref="TelegramOptions"/> (env-var driven).
///
/// Fallback behaviour:
/// - If the user has no Vault credentials, use the <see cref="TelegramOptions"/> values.
///
/// Once a user saves credentials, that user's values take precedence on every read.
/// <list type="bullet">
/// <item>Per-tenant <see cref="SemaphoreSlim"/> serialises the
///   self-heal when a tenant has no <c>WebhookSecret</c> — without
///   it two concurrent callers both observe "missing", both generate
///   different secrets, both write, and Telegram's webhook validator
///   silently breaks whichever wrote second.</item>
/// <item>Every <c>ReadOrFallbackAsync</c> swallow logs at DEBUG so an
///   operator debugging "why is the bot using the wrong token"
///   can flip the right log filter.</item>
/// </list>
/// </summary>
internal sealed class VaultBackedTelegramRuntimeConfig : ITelegramRuntimeConfig
{
    private readonly IUserCredentialResolver _credentials;
    private readonly IPluginConfigurationService _config;
    private readonly IKeycloakUserProfile _keycloak;
    private readonly TelegramOptions _fallback;
    private readonly ILogger<VaultBackedTelegramRuntimeConfig> _logger;

    /// <summary>Per-tenant serialiser for the WebhookSecret self-heal.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_secretLocks = new();

    /// <summary>
    /// Per-user email lookup cache. <see cref="IKeycloakUserProfile"/> makes a
    /// call per lookup, and this method is called for every relayed message.
    ///
    /// Only SUCCESSFUL lookups are cached. A failure logs at Debug and the caller
    /// receives <see cref="string.Empty"/>; caching that would keep the user on the
    /// UserId-keyed fallback scope until the process restarts. No TTL or
    /// eviction — user-id → email is stable, and the set is bounded by the
    /// number of users.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> s_emailCache = new();

    public VaultBackedTelegramRuntimeConfig(
        IUserCredentialResolver credentials,
        IPluginConfigurationService config,
        IKeycloakUserProfile keycloak,
        IOptions<TelegramOptions> fallback,
        ILogger<VaultBackedTelegramRuntimeConfig> logger)
    {
        _credentials = credentials;
        _config = config;
        _keycloak = keycloak;
        _fallback = fallback.Value;
        _logger = logger;
    }

    public async Task<TelegramRuntimeOptions> GetForUserAsync(
        string userId, string tenantId, string email = "", CancellationToken ct = default)
    {
        // The email is part of the storage scope. Callers that only know the
        // user id get it resolved from the identity provider, so credentials
        // are keyed the same way whichever caller asks.
        if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(userId))
        {
            // Cache hits skip the Keycloak round trip. Failures are NOT cached
            // (see the field comment) — they log and return the empty fallback.
            if (!s_emailCache.TryGetValue(userId, out var resolvedEmail))
            {
                try
                {
                    // A null email is treated as a failed lookup: it is not cached, so the lookup
                    // runs again on the next call.
                    resolvedEmail = await _keycloak.GetUserEmailAsync(userId, ct) ?? string.Empty;
                }
                catch (Exception ex)
                {
                    // Don't fail credential resolution if Keycloak is
                    // briefly unavailable; fall back to UserId-keyed storage.
                    _logger.LogDebug(ex,
                        "Keycloak email lookup failed for user {UserId}; ScopeContext.StorageUserKey will fall back to UserId",
                        userId);
                    resolvedEmail = string.Empty;
                }

                // Only non-empty emails are cached; an empty result keeps falling back to
                // UserId-keyed storage for this call and retries next time.
                if (!string.IsNullOrEmpty(resolvedEmail))
                    s_emailCache[userId] = resolvedEmail;
            }

            email = resolvedEmail;
        }

        // The per-user scope reads credentials and settings; the tenant scope, with no user, is
        // where the generated webhook secret is stored.
        var scope = new ScopeContext { UserId = userId, TenantId = tenantId, Email = email };
        var tenantScope = new ScopeContext { UserId = null, TenantId = tenantId };

        // ── Credentials (token) ────────────────────────────────────────
        //
        // One Vault read, one retry on a failure, and an explicit outcome,
        // so a Vault outage is not mistaken for "unconfigured".
        var botToken = _fallback.BotToken;
        // Starts Ok; it is downgraded below only when both reads failed or no token exists
        // anywhere.
        var status = TelegramResolveStatus.Ok;
        Exception? lastReadEx = null;

        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var creds = await _credentials.GetAsync<TelegramCredentials>(scope, "telegram", ct);
                // A stored blank or whitespace token does not override the deployment default.
                if (creds is not null && !string.IsNullOrWhiteSpace(creds.BotToken))
                    botToken = creds.BotToken;
                // Cleared on success so that a first-attempt failure followed by a successful
                // retry reports Ok.
                lastReadEx = null;
                break;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown immediately and never consumes the retry.
                throw;
            }
            catch (Exception ex)
            {
                lastReadEx = ex;

                // Exactly one brief retry, so a momentary Vault stumble does not
                // surface as "unconfigured".
                if (attempt == 0)
                {
                    _logger.LogDebug(ex,
                        "Telegram credentials read attempt {Attempt} failed for {UserId}/{TenantId}; retrying",
                        attempt + 1, userId, tenantId);
                    // A 200 ms pause before the single retry; cancellation during the pause
                    // propagates.
                    try { await Task.Delay(TimeSpan.FromMilliseconds(200), ct); }
                    catch (OperationCanceledException) { throw; }
                }
            }
        }

        if (lastReadEx is not null)
        {
            // Both attempts failed — this is a Vault outage, not a configuration
            // answer. Say so, so the caller can tell the two apart.
            _logger.LogWarning(lastReadEx,
                "Failed to read Telegram credentials from Vault for user {UserId}/{TenantId} after retry; using env fallback",
                userId, tenantId);
            // The fallback token may still be set here, so callers must check Status as well as
            // IsConfigured to tell an outage from a real answer.
            status = TelegramResolveStatus.VaultUnavailable;
        }
        else if (string.IsNullOrEmpty(botToken))
        {
            // The read succeeded and no token exists for this scope and no
            // deployment default is set: an authoritative "not configured".
            status = TelegramResolveStatus.NotConfigured;
        }

        // ── Bot username + webhook URL ─────────────────────────────────
        var botUsername = await ReadOrFallbackAsync(scope, "Plugins:Telegram:BotUsername", _fallback.BotUsername);
        // Read at the user scope, so a secret stored only at tenant scope depends on how the
        // configuration service resolves scopes.
        var webhookSecret = await ReadOrFallbackAsync(scope, "Plugins:Telegram:WebhookSecret", _fallback.WebhookSecret);
        var webhookUrl = await ReadOrFallbackAsync(scope, "Plugins:Telegram:WebhookUrl", _fallback.WebhookUrl);

        // Self-heal: no WebhookSecret is configured. Generate, persist at TENANT
        // scope, and return it. Serialised per tenant so concurrent first-time
        // requests can't each generate a different secret.
        //
        // Only once a token resolved: a secret is worth generating only under a
        // bot that will actually receive updates.
        if (!string.IsNullOrEmpty(botToken) && string.IsNullOrEmpty(webhookSecret))
            webhookSecret = await EnsureWebhookSecretAsync(tenantId, tenantScope, ct);

        return new TelegramRuntimeOptions(botToken, botUsername, webhookSecret, webhookUrl, status);
    }

    private async Task<string> EnsureWebhookSecretAsync(string tenantId, ScopeContext tenantScope, CancellationToken ct)
    {
        // Semaphores are created once per tenant and never removed, so the dictionary grows with
        // the number of tenants seen.
        var gate = s_secretLocks.GetOrAdd(tenantId, _ => new SemaphoreSlim(1, 1));
        // The lock serialises callers in this process only; other replicas can still race to
        // generate a secret.
        await gate.WaitAsync(ct);
        try
        {
            // Re-read under the lock — another caller may have generated it
            // while we were acquiring.
            string? current;
            try
            {
                current = await _config.GetAsync("telegram", "Plugins:Telegram:WebhookSecret", tenantScope);
            }
            catch (Exception ex)
            {
                // A failed read does not mean the key is unset; a stored secret
                // may exist, so nothing is generated or written.
                _logger.LogWarning(ex,
                    "Failed to read WebhookSecret for tenant {Tenant}; not generating a new one",
                    tenantId);
                return _fallback.WebhookSecret;
            }
            if (string.IsNullOrEmpty(current))
                current = _fallback.WebhookSecret;
            if (!string.IsNullOrEmpty(current))
                return current;

            var generated = GenerateWebhookSecret();
            try
            {
                await _config.SetAsync(
                    "telegram", "Plugins:Telegram:WebhookSecret", generated, tenantScope);
                _logger.LogInformation(
                    "Auto-generated Telegram WebhookSecret for tenant {Tenant} (length={Length})",
                    tenantId, generated.Length);
                return generated;
            }
            catch (Exception ex)
            {
                // Generation succeeded; persistence failed. Return the
                // ephemeral value so the caller can complete — the next
                // request will regenerate if Vault is still down. Logging
                // at Warning so an operator can correlate the Telegram
                // delivery drift with the Vault unreachability.
                _logger.LogWarning(ex,
                    "Failed to persist auto-generated WebhookSecret for tenant {Tenant}; returning ephemeral value",
                    tenantId);
                // Each call during a persistence outage gets a new random value, so the secret can
                // differ between requests until a write succeeds.
                return generated;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private static string GenerateWebhookSecret()
    {
        // Telegram requires [A-Za-z0-9_-], 1-256 chars. Base64URL of 32 random
        // bytes is 43 chars without padding, well within the alphabet.
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private async Task<string> ReadOrFallbackAsync(ScopeContext scope, string configKey, string fallback)
    {
        try
        {
            var perUser = await _config.GetAsync("telegram", configKey, scope);
            // An empty stored value counts as absent and yields the fallback, the same as a
            // missing key.
            return string.IsNullOrEmpty(perUser) ? fallback : perUser;
        }
        catch (Exception ex)
        {
            // Documented behaviour: fall back to the env-var default. Logged
            // at DEBUG (not swallowed) so an operator chasing "why is the bot
            // using the wrong token" can filter by config-key.
            _logger.LogDebug(ex,
                "Vault read for {ConfigKey} failed; using fallback", configKey);
            // Any read failure yields the fallback, so callers cannot tell an outage from an unset
            // key for these settings.
            return fallback;
        }
    }
}
