using Microsoft.Extensions.DependencyInjection;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.OAuth;
using ValraVan.Plugin.Mail.Handlers;

namespace ValraVan.Plugin.Mail.OAuth;

/// <summary>
/// Stores a completed mail OAuth authorization as a connection in the user's mail credential
/// document, keyed by the authorized address (or the provider when no address came back); a
/// repeated authorization of the same account replaces its tokens.
/// </summary>
public sealed class MailOAuthCredentialProjector(IServiceScopeFactory scopes) : IPluginOAuthCredentialProjector
{
    public string PluginName => "mail";

    public async Task StoreAsync(ScopeContext context, OAuthCompletedAuthorization completed, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(completed);

        await using var scope = scopes.CreateAsyncScope();
        var clients = scope.ServiceProvider.GetRequiredService<MailClientFactory>();
        var document = await clients.GetConnectionCredentialsAsync(context, ct).ConfigureAwait(false);

        var name = string.IsNullOrWhiteSpace(completed.Email) ? completed.Provider : completed.Email!;
        document.Connections[name] = new MailConnection
        {
            Provider = completed.Provider,
            AccessToken = completed.AccessToken,
            RefreshToken = completed.RefreshToken,
            Email = completed.Email,
            Mailbox = completed.Email,
            ExpiresAt = completed.ExpiresAt ?? completed.ConnectedAt.AddHours(1),
            ConnectedAt = completed.ConnectedAt,
            GrantedScopes = completed.GrantedScopes.ToList(),
            TokenSource = "oauth",
        };

        await clients.SaveConnectionCredentialsAsync(context, document, ct).ConfigureAwait(false);
    }
}
