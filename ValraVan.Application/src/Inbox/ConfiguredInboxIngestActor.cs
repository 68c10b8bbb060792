using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;

using Microsoft.Extensions.Options;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Resolves the inbox ingest actor as the configured service user, scoped to the
/// requested tenant. Returns null when either the service user or the tenant is missing.
/// </summary>
public sealed class ConfiguredInboxIngestActor : IInboxIngestActor
{
    public ConfiguredInboxIngestActor(IOptions<InboxReconciliationOptions> options)
    {
        this.options = options;
    }

    private IOptions<InboxReconciliationOptions> options;

    public Task<ScopeContext?> ForTenantAsync(string tenantId)
    {
        // The option is read on every call, so the returned scope uses whatever value Value holds
        // at that moment.
        string user = this.options.Value.ServiceUserEmail;
        // A missing service user or a blank tenant yields no actor rather than a scope with no
        // identity.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(tenantId))
        {
            return Task.FromResult<ScopeContext?>(null);
        }
        // The service account is both the user and the email, so it is the only identity the
        // scope carries.
        ScopeContext scope = ScopeContext.FromAuthenticated(
            userId: user,
            tenantId: tenantId,
            email: user);
        return Task.FromResult<ScopeContext?>(scope);
    }
}
