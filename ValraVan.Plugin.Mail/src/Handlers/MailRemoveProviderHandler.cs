using Dispatch;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.Mail.Commands;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>
/// Disconnects an e-mail provider for the workspace.
/// </summary>
public sealed class MailRemoveProviderHandler : ISendHandler<MailRemoveProviderCommand>
{
    private readonly ITenantOAuthProviderStore _store;

    public MailRemoveProviderHandler(ITenantOAuthProviderStore store) => _store = store;

    public async Task HandleAsync(MailRemoveProviderCommand message, CancellationToken ct)
    {
        // Trimming and lowercasing lets " Google " match a lowercase known name; a null provider
        // becomes an empty string, which then fails the known-provider check instead of throwing
        // here.
        var provider = (message.Provider ?? string.Empty).Trim().ToLowerInvariant();

        if (!OAuthProviders.Known.Contains(provider, StringComparer.Ordinal))
            throw new PluginException(
                $"'{message.Provider}' is not a provider this plugin can configure. " +
                $"Expected one of: {string.Join(", ", OAuthProviders.Known)}.",
                "UNKNOWN_PROVIDER");

        // Checked after the provider so an unknown provider is reported first even when the
        // workspace is missing.
        if (string.IsNullOrWhiteSpace(message.Context.TenantId))
            throw new PluginException(
                "An app registration is stored per workspace and this request has no workspace.",
                "TENANT_REQUIRED");

        // Deleting a registration that isn't there is not an error — the end
        // state ("no credentials for this provider") is what the caller asked for.
        await _store.DeleteAsync(message.Context.TenantId, provider, ct);

        // Only reached when the delete completed without throwing.
        message.Success = true;
    }
}
