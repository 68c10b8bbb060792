using Dispatch;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.Mail.Commands;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>
/// Stores a workspace's own app registration for Google or Outlook.
/// </summary>
/// <remarks>
/// Goes through <see cref="ITenantOAuthProviderStore.SetAsync"/>, which the kernel's host wraps over
/// tenant settings — the only storage the plugin contract has (DI-160). The redirect URI is reported
/// rather than stored; it is deploy configuration.
/// </remarks>
public sealed class MailConfigureProviderHandler : ISendHandler<MailConfigureProviderCommand>
{
    private readonly ITenantOAuthProviderStore _store;
    private readonly MailProviderSetupOptions _options;

    public MailConfigureProviderHandler(
        ITenantOAuthProviderStore store,
        IOptions<MailProviderSetupOptions> options)
    {
        _store = store;
        _options = options.Value;
    }

    public async Task HandleAsync(MailConfigureProviderCommand message, CancellationToken ct)
    {
        // The provider is normalised to lower case before the lookup, so "Google " matches a known
        // provider name written in lower case.
        var provider = (message.Provider ?? string.Empty).Trim().ToLowerInvariant();

        if (!OAuthProviders.Known.Contains(provider, StringComparer.Ordinal))
        {
            throw new PluginException(
                $"'{message.Provider}' is not a provider this plugin can configure. " +
                $"Expected one of: {string.Join(", ", OAuthProviders.Known)}.",
                "UNKNOWN_PROVIDER");
        }

        if (string.IsNullOrWhiteSpace(message.ClientId))
        {
            throw new PluginException(
                "A client id is required — it is the Application (client) ID from the app registration.",
                "CLIENT_ID_REQUIRED");
        }

        if (string.IsNullOrWhiteSpace(message.Context.TenantId))
        {
            throw new PluginException(
                "An app registration is stored per workspace and this request has no workspace.",
                "TENANT_REQUIRED");
        }

        await _store.SetAsync(
            message.Context.TenantId,
            provider,
            new TenantOAuthProvider(
                message.ClientId.Trim(),
                string.IsNullOrWhiteSpace(message.ClientSecret) ? null : message.ClientSecret.Trim(),
                string.IsNullOrWhiteSpace(message.Tenant) ? null : message.Tenant.Trim()),
            ct);

        // This is taken from options and echoed back to the caller; it is not part of what gets
        // stored.
        message.RedirectUri = _options.RedirectUri;
        message.Success = true;
    }
}

/// <summary>Deploy configuration for the mail provider app registrations.</summary>
/// <remarks>
/// The redirect URI names the host in its path but has to be registered exactly as it reads, so it is
/// configuration rather than something derived from a request. Credentials for the apps themselves are
/// never configuration — they are per-tenant and live in tenant settings.
/// </remarks>
public sealed class MailProviderSetupOptions
{
    public string RedirectUri { get; set; } = string.Empty;
}
