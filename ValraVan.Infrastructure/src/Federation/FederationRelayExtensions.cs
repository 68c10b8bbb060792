/*
 * Wires the federation relay into dependency injection in one pass: server join and credential
 * renewal, sync pull and push with inbox replication and its intent handlers, the identity
 * provider, the relay HTTP transport, the peer store, and the contract plane services with the
 * relay poll hosted service. RelayOptions is bound once, up front, from "Federation:Relay". That
 * same instance is registered as a singleton and supplies the relay client's timeout, while
 * Configure binds the section again for IOptions consumers. The method always registers everything
 * and returns only whether the relay settings count as configured.
 */
using System.Net.Http.Json;
using System.Threading.Channels;
using Dispatch.IO.Outbox.EfCore;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Federation;
using ValraVan.Infrastructure.Inbox;
using ValraVan.Infrastructure.Sync;
using ValraVan.Workflow.Abstractions;
using ValraVan.Configuration.Abstractions;
using ValraVan.Storage.EfCore;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Registers the federation relay: sync replication between replicas, the relay transport, and the
/// peer, contract and backlog stores the relay works with.
/// </summary>
public static class FederationRelayExtensions
{
    public const string DispatchDiscriminator = "federation-dispatch";

    /// <summary>
    /// How the relay retries a delivery before it is dead-lettered, and the ceiling of the back-off
    /// between attempts.
    /// </summary>
    public static readonly OutboxRetryPolicy DeliveryRetryPolicy = new()
    {
        MaxRetries = 700,
        MaxBackoff = TimeSpan.FromMinutes(15),
    };

    /// <summary>
    /// Every service is registered whether or not the relay is configured. The bool reports
    /// RelayOptions.IsConfigured so the caller can act on it.
    /// </summary>
    public static bool AddFederationRelay(this IServiceCollection services, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var options = new RelayOptions();
        // Binding here copies the values at registration time, so the client timeout set below
        // reflects configuration as it stands now.
        configuration.GetSection("Federation:Relay").Bind(options);

        services.AddHttpClient<IServerJoinService, ServerJoinService>();
        // TryAdd keeps a TimeProvider that is already registered, such as a fake clock in tests.
        services.TryAddSingleton(TimeProvider.System);
        services.AddHttpClient("CredentialRenewalService");
        services.AddHostedService<CredentialRenewalService>();

        services.Configure<SyncPullOptions>(configuration.GetSection("Sync"));
        services.AddHttpClient("SyncPullService");
        services.AddSingleton<SyncWakeup>();
        services.AddHostedService<ValraVan.Infrastructure.Sync.SyncPullService>();
        services.AddHostedService<ValraVan.Infrastructure.Sync.SyncPushListener>();

        // Standalone adopts an operator ("Sync:CommandActor"), a joined account, or nothing.
        services.Configure<SyncCommandActorOptions>(configuration.GetSection("Sync:CommandActor"));
        // PostConfigure runs after the Configure binding above, so it only fills an actor the
        // section left unconfigured.
        services.AddOptions<SyncCommandActorOptions>().PostConfigure<IWorkspaceTenant, IServiceProvider>((a, workspace, provider) =>
        {
            if (a.Configured) return;   // configured by the operator — never overridden

            // The profile match ignores case, so "standalone" qualifies. Any other profile, or
            // none, leaves the actor empty.
            var configured = configuration["Hosting:Profile"];
            if (!string.Equals(configured, "Standalone", StringComparison.OrdinalIgnoreCase)) return;
            // A joined account takes precedence over the configured principal.
            var joined = provider.GetService<IJoinedAccount>()?.AccountId;
            // Example: with a joined account "a1", UserId becomes "a1" even if a principal is
            // configured. With no joined account, the configured principal is used, and if that is
            // blank nothing is set.
            string? draining = !string.IsNullOrEmpty(joined) ? joined : configuration["Standalone:Principal:UserId"];
            if (string.IsNullOrWhiteSpace(draining)) return;
            a.TenantId = workspace.TenantId;
            a.UserId = draining;
        });

        // The intent handlers below are registered as several implementations of one interface, so
        // resolving an enumerable of ISyncIntentHandler yields them all in registration order.
        services.TryAddSingleton<ISyncAppender, SyncAppender>();
        services.AddScoped<ISyncIntentHandler, InboxActionSyncHandler>();
        services.AddScoped<ISyncIntentHandler, InboxDetailSyncHandler>();
        services.AddScoped<ISyncIntentHandler, InboxReplicaReconcileHandler>();
        services.AddScoped<ISyncIntentHandler>(InboxKnowledgeSyncHandler.Create);
        services.TryAddScoped<IInboxAgentPov, InboxAgentPov>();
        services.AddScoped<ISyncIntentHandler>(InboxPovSyncHandler.Create);
        services.AddHostedService<ValraVan.Infrastructure.Sync.InboxReplicationService>();
        services.AddHostedService<EscalationChannelReplicationService>();

        // Falls back to TimeProvider.System when the container resolves no TimeProvider.
        services.TryAddSingleton<IFederationIdentityProvider>(sp => new FederationIdentityProvider(
            sp.GetRequiredService<ISecretProvider>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System,
            sp.GetRequiredService<ILogger<FederationIdentityProvider>>()));

        services.Configure<RelayOptions>(configuration.GetSection("Federation:Relay"));
        // Consumers that take RelayOptions directly get this startup snapshot, while
        // IOptions<RelayOptions> consumers get the binding from Configure.
        services.AddSingleton(options);

        // The relay transport.
        services.AddTransient<RelayEndpointHandler>();
        // A typed client whose requests pass through RelayEndpointHandler. AddHttpMessageHandler
        // resolves that handler from the container, which is why it is registered as transient
        // just above.
        services.AddHttpClient<IRelayClient, HttpRelayClient>(http =>
        {
            http.BaseAddress = RelayEndpointHandler.Placeholder;
            // The timeout comes from the snapshot bound at the start of the method.
            http.Timeout = options.Timeout;
        }).AddHttpMessageHandler<RelayEndpointHandler>();
        services.AddTransient<RelayGateway>();

        // TryAdd, like the other providers above: a test or another host may pin one.
        services.TryAddSingleton<IFederationIdentityProvider>(sp => new FederationIdentityProvider(
            sp.GetRequiredService<ISecretProvider>(),
            sp.GetService<TimeProvider>() ?? TimeProvider.System,
            sp.GetRequiredService<ILogger<FederationIdentityProvider>>()));

        // The peer store the relay's signatures are checked against.
        services.AddScoped<IFederationPeerStore, FederationPeerStore>();

        // The contract plane.
        services.Configure<ContractEnforcementOptions>(configuration.GetSection("Federation:Contracts"));
        // Contract store, inbox, backlog, negotiation and sender are scoped, so each scope gets
        // its own instances.
        services.AddScoped<IFederationContractStore, FederationContractStore>();
        services.AddScoped<FederationInbox>();
        services.AddScoped<IFederationBacklog, FederationBacklog>();
        // The four object appliers share one interface, and an enumerable resolution returns them
        // in the order they are added here.
        services.AddScoped<IFederatedObjectApplier, ApprovalRequestApplier>();
        services.AddScoped<IFederatedObjectApplier, ContractProposalApplier>();
        services.AddScoped<IFederatedObjectApplier, ContractAcceptanceApplier>();
        services.AddScoped<IFederationNegotiation, FederationNegotiation>();
        services.AddScoped<IFederatedObjectApplier, ApprovalAnswerApplier>();
        services.AddScoped<IFederationSender, FederationSender>();
        services.AddHostedService<RelayPollService>();

        // Reports only whether relay settings were supplied, since all registrations above have
        // already been made.
        return options.IsConfigured;
    }
}
