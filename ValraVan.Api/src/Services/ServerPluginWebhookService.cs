/*
 * Creates or rotates a plugin's inbound webhook registration, and lists existing registrations for
 * display. GenerateWebhookAsync resolves the caller's tenant and reads the first webhook entry of
 * the plugin's manifest to choose between API-key and signature-based authentication. It then
 * builds a new registration with a freshly generated secret, replaces the stored row by source id,
 * and publishes a change event carrying the full registration. The event is published only after
 * the store replace has completed. Reads go straight to the store and never return the secret
 * itself.
 */
using Dispatch;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host;
using ValraVan.Application.Abstractions.Webhooks;
using ValraVan.Ambient.Abstractions.Hosting;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Webhook.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side mutation of webhook registrations. Wraps the
/// <see cref="IWebhookRegistrationStore"/> (which lives in the Api
/// process via the DI host) and publishes
/// <see cref="WebhookRegistrationChanged"/> so the worker's
/// RegistrationCache picks up the change through
/// <c>DispatchWebhookRegistrationSubscriber</c>.
/// </summary>
public sealed class ServerPluginWebhookService : IUiPluginWebhooks
{
    /// <summary>
    /// Used only to read plugin manifests, through SafeGetManifest.
    /// </summary>
    private readonly IPluginLoader _pluginLoader;
    private readonly IWebhookRegistrationStore _store;
    private readonly IPublisher _publisher;
    /// <summary>
    /// Together with _configuration, supplies the inputs to the public webhook address: the
    /// configured base URL and the tenant's primary hostname.
    /// </summary>
    private readonly IOptions<TenantHostingOptions> _tenantHosting;
    /// <summary>
    /// Resolves the caller's tenant; GenerateWebhookAsync refuses to do anything without a tenant
    /// id.
    /// </summary>
    private readonly PluginDetailScopeResolver _scope;
    private readonly IConfiguration _configuration;

    public ServerPluginWebhookService(
        IPluginLoader pluginLoader,
        IWebhookRegistrationStore store,
        IPublisher publisher,
        IOptions<TenantHostingOptions> tenantHosting,
        PluginDetailScopeResolver scope,
        IConfiguration configuration)
    {
        _pluginLoader = pluginLoader;
        _store        = store;
        _publisher    = publisher;
        _tenantHosting = tenantHosting;
        _scope        = scope;
        _configuration = configuration;
    }

    public async Task<IReadOnlyList<UiWebhookRegistrationView>> GetWebhooksAsync(
        string pluginKey, CancellationToken ct = default)
    {
        // A blank key returns an empty list without querying the store.
        if (string.IsNullOrWhiteSpace(pluginKey))
            return Array.Empty<UiWebhookRegistrationView>();
        var rows = await _store.ListByPluginKeyAsync(pluginKey, ct);
        // Only a fixed mask leaves this method in place of the secret: "(none)" when Secret is
        // null or empty, bullets otherwise. API-key registrations built by GenerateWebhookAsync
        // set ApiKey rather than Secret.
        return rows.Select(r => new UiWebhookRegistrationView(
            SourceId:           r.SourceId,
            DisplayName:        r.DisplayName,
            PluginKey:          r.PluginKey,
            Algorithm:          r.Algorithm,
            SignatureHeader:    r.SignatureHeader,
            SecretPreview:      string.IsNullOrEmpty(r.Secret) ? "(none)" : "••••••••",
            IsActive:           r.IsActive,
            CreatedAt:          r.CreatedAt,
            UpdatedAt:          r.UpdatedAt))
            .ToList();
    }

    public async Task<UiWebhookGenerateResult> GenerateWebhookAsync(
        string pluginKey, CancellationToken ct = default)
    {
        // The tenant check comes first, so an unauthenticated caller gets a failure result rather
        // than an exception, and the store is never touched.
        var scope = await _scope.ResolveAsync();
        if (scope is null || string.IsNullOrEmpty(scope.TenantId))
            return new UiWebhookGenerateResult(false, "Authentication required.");

        // The source id is the lower-cased plugin key, e.g. "GitHub" becomes "github". It is both
        // the store key and the last part of the webhook URL.
        var sourceId = pluginKey.ToLowerInvariant();

        // Look up the manifest so we honour the plugin's declared signature scheme.
        var manifest = SafeGetManifest(pluginKey);
        // Only the first declared webhook entry is used. A missing manifest, a manifest with no
        // webhooks, or a loader exception all leave entry null. The defaults then apply: scheme
        // null, algorithm "hmac-sha256", header "X-Signature" and no delivery-id header.
        var entry    = manifest?.Webhooks?.FirstOrDefault();
        var schemeRaw = entry?.SignatureScheme?.ToLowerInvariant();
        // API-key inbound webhooks (Tally.so and friends) store the
        // shared secret in ApiKey rather than Secret. The plugin's
        // IWebhookHandler.TryAuthenticateAsync compares it byte-for-byte
        // against a configurable named header
        // (e.g. "Tally-Signature"). The dispatcher's HMAC pipeline is
        // bypassed for these registrations.
        var hasApiKeyAuth = schemeRaw == "api-key";
        // The API-key branch below ignores this value and stores a fixed "hmac-sha256" instead.
        var algorithm = NormaliseAlgorithm(schemeRaw);
        var signatureHeader    = entry?.SignatureHeader    ?? "X-Signature";
        var deliveryIdHeader   = entry?.DeliveryIdHeader;
        // A new secret is generated on every call, so generating again for an existing source
        // replaces its stored secret or key.
        var secret = GenerateSecret();

        try
        {
            // Because the source id depends only on the plugin key, one id is shared across
            // tenants. The first tenant to register it keeps it, and others are refused before
            // anything is written.
            var existing = await _store.GetBySourceIdAsync(sourceId, ct);
            if (existing is not null && existing.TenantId != scope.TenantId)
                return new UiWebhookGenerateResult(false, "Webhook source is registered to another tenant.");
            WebhookRegistration next;
            bool wasUpdate;
            if (hasApiKeyAuth)
            {
                // Here the generated value goes into ApiKey, and the manifest's signature header
                // becomes the header the key is read from. An update keeps the existing id,
                // display name, plugin key, creation time and IP ranges, but timestamp settings
                // are not copied on this path.
                next = existing is null
                    ? new WebhookRegistration
                    {
                        SourceId          = sourceId,
                        DisplayName       = pluginKey + " webhook",
                        PluginKey         = pluginKey,
                        TenantId          = scope.TenantId,
                        ApiKey            = secret,
                        ApiKeyHeader      = signatureHeader,
                        Algorithm         = "hmac-sha256",  // unused for API-key path
                        SignatureHeader   = signatureHeader, // also unused; lint-friendly default
                        DeliveryIdHeader  = deliveryIdHeader,
                        IsActive          = true,
                        CreatedAt         = DateTime.UtcNow,
                    }
                    : new WebhookRegistration
                    {
                        SourceId          = existing.SourceId,
                        DisplayName       = existing.DisplayName,
                        PluginKey         = existing.PluginKey,
                        TenantId          = scope.TenantId,
                        ApiKey            = secret,
                        ApiKeyHeader      = signatureHeader,
                        Algorithm         = "hmac-sha256",
                        SignatureHeader   = signatureHeader,
                        DeliveryIdHeader  = deliveryIdHeader,
                        AllowedIpRanges   = existing.AllowedIpRanges,
                        IsActive          = true,
                        CreatedAt         = existing.CreatedAt,
                        UpdatedAt         = DateTime.UtcNow,
                    };
                wasUpdate = existing is not null;
            }
            else if (existing is null)
            {
                // First registration for this source; the display name is derived, e.g. "github"
                // becomes "github webhook".
                next = new WebhookRegistration
                {
                    SourceId          = sourceId,
                    DisplayName       = pluginKey + " webhook",
                    PluginKey         = pluginKey,
                    TenantId          = scope.TenantId,
                    Secret            = secret,
                    Algorithm         = algorithm,
                    SignatureHeader   = signatureHeader,
                    DeliveryIdHeader  = deliveryIdHeader,
                    IsActive          = true,
                    CreatedAt         = DateTime.UtcNow,
                };
                wasUpdate = false;
            }
            else
            {
                // Rotation of a signature-based registration. Identity, timestamp settings, IP
                // ranges and creation time come from the existing row, while secret, algorithm and
                // headers are refreshed from the manifest. IsActive is forced to true, which
                // reactivates a disabled registration.
                next = new WebhookRegistration
                {
                    SourceId          = existing.SourceId,
                    DisplayName       = existing.DisplayName,
                    PluginKey         = existing.PluginKey,
                    TenantId          = scope.TenantId,
                    Secret            = secret,
                    Algorithm         = algorithm,
                    SignatureHeader   = signatureHeader,
                    DeliveryIdHeader  = deliveryIdHeader,
                    TimestampHeader   = existing.TimestampHeader,
                    TimestampToleranceSec = existing.TimestampToleranceSec,
                    AllowedIpRanges   = existing.AllowedIpRanges,
                    IsActive          = true,
                    CreatedAt         = existing.CreatedAt,
                    UpdatedAt         = DateTime.UtcNow,
                };
                wasUpdate = true;
            }

            // Replacing by source id serves both create and update, so the write is the same in
            // every branch; wasUpdate only picks the change type announced below.
            await _store.ReplaceBySourceIdAsync(sourceId, next, ct);
            // The event carries the whole new registration alongside its source id.
            await _publisher.PublishAsync(new WebhookRegistrationChanged
            {
                SourceId   = next.SourceId,
                ChangeType = wasUpdate ? RegistrationChangeType.Updated : RegistrationChangeType.Created,
                Registration = next,
            }, ct);

            // This result is the only place the plaintext secret reaches the caller, since
            // GetWebhooksAsync masks it.
            var url = WebhookAddress.For(
                _configuration["Webhooks:PublicBaseUrl"],
                _tenantHosting.Value.PrimaryHostname,
                sourceId);

            return new UiWebhookGenerateResult(
                Success:    true,
                Error:      null,
                SourceId:   sourceId,
                WebhookUrl: url,
                Secret:     secret,
                WasUpdate:  wasUpdate);
        }
        catch (Exception ex)
        {
            // Any failure from the store, the publisher or address building becomes an
            // unsuccessful result carrying the exception message. If publishing fails, the replace
            // has already been stored.
            return new UiWebhookGenerateResult(false, ex.Message);
        }
    }

    private ValraVan.Plugin.Abstractions.Manifest.PluginManifest? SafeGetManifest(string key)
    {
        // Any loader exception becomes null, so an unknown or failing plugin still gets a default
        // HMAC registration instead of an error.
        try { return _pluginLoader.GetManifest(key); }
        catch { return null; }
    }

    /// <summary>
    /// Maps the manifest's signature-scheme strings (which describe the wire
    /// shape) onto <c>WebhookRegistration.Algorithm</c>, the storage value the
    /// dispatcher's verifiers actually key off.
    /// <list type="bullet">
    ///   <item>hmac-sha256 / github-hmac-sha256 → "hmac-sha256"</item>
    ///   <item>slack-hmac-sha256 → "slack-hmac-sha256"</item>
    ///   <item>api-key → "api-key" (Tally.so and similar; the plugin's own
    ///   <see cref="IWebhookHandler.TryAuthenticateAsync"/> validates the
    ///   shared key against a named HTTP header)</item>
    ///   <item>null or empty → "hmac-sha256"</item>
    ///   <item>anything else → passed through unchanged</item>
    /// </list>
    /// </summary>
    private static string NormaliseAlgorithm(string? scheme) => scheme?.ToLowerInvariant() switch
    {
        "hmac-sha256" or "github-hmac-sha256" => "hmac-sha256",
        "slack-hmac-sha256"                    => "slack-hmac-sha256",
        "api-key"                              => "api-key",
        null or ""                             => "hmac-sha256",
        _                                       => scheme,
    };

    /// <summary>
    /// Produces 32 bytes from the cryptographic RNG, encoded as Base64url without padding. The 32
    /// bytes give 44 Base64 characters ending in one '=', so the result is 43 characters of
    /// letters, digits, '-' and '_'.
    /// </summary>
    private static string GenerateSecret()
    {
        Span<byte> bytes = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert
            .ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }
}
