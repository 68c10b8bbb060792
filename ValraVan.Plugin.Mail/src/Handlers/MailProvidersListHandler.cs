using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;

using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Mail.Handlers;

/// <summary>
/// Lists the app registrations this workspace has stored. The redirect URI is
/// deployment infrastructure rather than part of anyone's registration, so it
/// is reported alongside the rows instead of repeated on each of them.
/// </summary>
public sealed class MailProvidersListHandler : Dispatch.ISendHandler<Commands.MailProvidersListCommand>
{
    private readonly ITenantOAuthProviderStore _store;
    private readonly MailProviderSetupOptions _options;

    public MailProvidersListHandler(ITenantOAuthProviderStore store, IOptions<MailProviderSetupOptions> options)
    {
        _store = store;
        _options = options.Value;
    }

    public async Task HandleAsync(Commands.MailProvidersListCommand message, CancellationToken ct)
    {
        // Registrations are looked up per workspace, so a blank TenantId is rejected before the
        // store is queried.
        if (string.IsNullOrWhiteSpace(message.Context.TenantId))
        {
            throw new PluginException(
                "An app registration is stored per workspace and this request has no workspace.",
                "TENANT_REQUIRED");
        }

        var registrations = await _store.ListAsync(message.Context.TenantId, ct);
        var providers = registrations
            .Select(p => new
            {
                provider = p.Provider,
                clientId = p.ClientId,
                tenant = string.IsNullOrWhiteSpace(p.Tenant) ? "common (any account)" : p.Tenant,
                type = p.HasClientSecret ? "Confidential" : "Public",
                redirectUri = _options.RedirectUri,
            })
            .ToList();

        // Serializing the anonymous rows and re-parsing gives the response as a JsonDocument; an
        // empty store yields an empty JSON array.
        message.Response = SafeJson.Parse(System.Text.Json.JsonSerializer.Serialize(providers));
    }
}
