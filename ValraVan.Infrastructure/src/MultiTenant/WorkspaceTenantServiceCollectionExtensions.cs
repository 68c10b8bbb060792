using ValraVan.Application.Abstractions.MultiTenant;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>Registration for the multi-tenant infrastructure — resolving a request's tenancy.</summary>
public static class WorkspaceTenantServiceCollectionExtensions
{
    /// <summary>
    /// Registers the multi-tenancy pieces. Every registration is idempotent (TryAdd), because
    /// this is called more than once per process.
    /// </summary>
    public static IServiceCollection AddWorkspaceTenant(this IServiceCollection services)
    {
        // TryAdd below means the first registration of each service wins; a prior registration
        // elsewhere is kept.
        ArgumentNullException.ThrowIfNull(services);

        // Static, so a single registration. A tenant configuration change edits the aliases but must
        // not erase the history the projection depends on.
        services.TryAddSingleton<ValraVan.Workflow.Abstractions.ITenantAliases, EfCoreTenantAliases>();

        // Tells each context's projector which tenant this workspace prefers, so a context whose
        // stream landed under a former tenant id is still worked.
        services.TryAddSingleton<global::ValraVan.Storage.Abstractions.ITenantStamp, WorkspaceTenantStamp>();

        // Two faces on one instance: IWorkspaceTenant is the read side (every module resolves it),
        // IWorkspaceTenantRefresh the write side. A second implementation under the same
        // registration would hand injectors a cache that never repairs.
        services.TryAddSingleton<JoinedWorkspaceTenant>();
        // Forwarding to the concrete singleton makes all three interfaces share one instance, so a
        // Refresh through one face is seen by the others.
        services.TryAddSingleton<IWorkspaceTenant>(sp => sp.GetRequiredService<JoinedWorkspaceTenant>());
        services.TryAddSingleton<IJoinedAccount>(sp => sp.GetRequiredService<JoinedWorkspaceTenant>());
        services.TryAddSingleton<IWorkspaceTenantRefresh>(sp => sp.GetRequiredService<JoinedWorkspaceTenant>());
        return services;
    }
}
