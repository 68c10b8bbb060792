/*
 * Resolves six domain store abstractions at host startup inside a temporary DI scope and logs the
 * concrete type name bound to each. This makes the bindings the assembled host chose visible in
 * the logs. GetRequiredService throws if any one is unregistered, so a missing binding stops the
 * host during StartAsync rather than on first use. StopAsync does no work.
 */
using ValraVan.Application.Abstractions;
using ValraVan.Domain.Entities;
using ValraVan.Domain.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure;

public sealed class DomainStoreStartupAnnouncer : IHostedService
{
    private readonly IServiceProvider _provider;
    private readonly ILogger<DomainStoreStartupAnnouncer> _logger;

    public DomainStoreStartupAnnouncer(
        IServiceProvider provider,
        ILogger<DomainStoreStartupAnnouncer> logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The scope is needed because these repositories are registered as scoped. Disposing it at
        // the end of StartAsync also disposes the instances it created, since only their type
        // names are kept.
        using var scope = _provider.CreateScope();
        var p = scope.ServiceProvider;

        _logger.LogInformation(
            "Domain stores resolved: " +
            "categories={Categories} conversationCache={Cache} toolDefinitions={Tools} " +
            "tenants={Tenants} agentThreads={Threads} experiences={Experiences}",
            p.GetRequiredService<IExperienceCategoryRepository>().GetType().Name,
            p.GetRequiredService<IConversationCacheRepository>().GetType().Name,
            p.GetRequiredService<IToolDefinitionStore>().GetType().Name,
            p.GetRequiredService<ValraVan.Storage.Abstractions.IRepository<Tenant>>().GetType().Name,
            p.GetRequiredService<IAgentThreadRepository>().GetType().Name,
            p.GetRequiredService<IExperienceRepository>().GetType().Name);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
