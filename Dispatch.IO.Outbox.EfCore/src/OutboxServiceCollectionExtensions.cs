using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Extension methods for registering outbox DI services.
/// </summary>
public static class OutboxServiceCollectionExtensions
{
    /// <summary>
    /// Registers the outbox store, dispatcher service, and a dedicated <see cref="OutboxDbContext"/>.
    /// </summary>
    /// <param name="services">The service collection to add registrations to.</param>
    /// <param name="configureDb">Configures the <see cref="DbContextOptionsBuilder"/> for the outbox DbContext.</param>
    /// <param name="configureOptions">Optional configuration for the <see cref="OutboxDispatcherOptions"/>.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddDispatchOutbox(
        this IServiceCollection services,
        Action<DbContextOptionsBuilder> configureDb,
        Action<OutboxDispatcherOptions>? configureOptions = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The unkeyed form can only own an unkeyed registration — a second call would silently take
        // over the shared IOutboxStore and leave the first module's rows claimed by nobody.
        GuardAgainstDuplicateRegistration(services, moduleKey: null);

        // The dedicated context is scoped so each dispatcher or request scope gets its own change
        // tracker.
        services.AddDbContext<OutboxDbContext>(configureDb, ServiceLifetime.Scoped);
        services.AddScoped<IOutboxStore>(sp =>
            new EfCoreOutboxStore(sp.GetRequiredService<OutboxDbContext>(), sp.GetRequiredService<OutboxDispatcherOptions>()));

        return RegisterOutboxInfrastructure(services, moduleKey: null, configureOptions);
    }

    /// <summary>
    /// Registers outbox-store, dispatcher-service, and background-service wiring unkeyed,
    /// backed by an already registered DbContext of type <typeparamref name="TContext"/>.
    /// </summary>
    /// <typeparam name="TContext">The DbContext to use for outbox storage.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <param name="configureOptions">Options configuration.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddDispatchOutbox<TContext>(
        this IServiceCollection services,
        Action<OutboxDispatcherOptions>? configureOptions = null)
        where TContext : DbContext
    {
        ArgumentNullException.ThrowIfNull(services);
        // This runs before any registration so a rejected call leaves the collection unchanged.
        GuardAgainstDuplicateRegistration(services, moduleKey: null);

        services.AddScoped<IOutboxStore>(sp =>
            new EfCoreOutboxStore(sp.GetRequiredService<TContext>(), sp.GetRequiredService<OutboxDispatcherOptions>()));

        return RegisterOutboxInfrastructure(services, moduleKey: null, configureOptions);
    }

    /// <summary>
    /// Registers a dedicated outbox wired entirely against <paramref name="moduleKey"/>: the
    /// <see cref="IOutboxStore"/>, the hosted service, the options, and the health check are all
    /// registered and resolved under that key. Use this when multiple outbox contexts coexist in
    /// one process.
    /// </summary>
    public static IServiceCollection AddDispatchOutbox<TContext>(
        this IServiceCollection services,
        string moduleKey,
        Action<OutboxDispatcherOptions>? configureOptions = null)
        where TContext : DbContext
    {
        ArgumentNullException.ThrowIfNull(services);
        // A blank key would also produce a health check name ending in a bare dash.
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleKey);
        GuardAgainstDuplicateRegistration(services, moduleKey);

        services.AddKeyedScoped<IOutboxStore>(moduleKey, (sp, _) =>
            new EfCoreOutboxStore(
                sp.GetRequiredService<TContext>(),
                sp.GetRequiredKeyedService<OutboxDispatcherOptions>(moduleKey)));

        return RegisterOutboxInfrastructure(services, moduleKey, configureOptions);
    }

    /// <summary>
    /// Refuses a second unkeyed outbox, a second outbox under the same module key, and any mix
    /// of keyed and unkeyed outboxes in one service collection.
    /// </summary>
    private static void GuardAgainstDuplicateRegistration(
        IServiceCollection services, string? moduleKey)
    {
        foreach (var existing in services)
        {
            // The dispatcher service is the marker for an existing outbox, since every form
            // registers one, keyed or not.
            if (existing.ServiceType != typeof(OutboxDispatcherService))
                continue;

            // A keyed entry whose key is not a string is treated the same as an unkeyed one.
            var existingModuleKey = existing.IsKeyedService ? existing.ServiceKey as string : null;

            if (existingModuleKey is null && moduleKey is null)
                throw new InvalidOperationException(
                    "An outbox is already registered without a moduleKey. A process can host only one " +
                    "unkeyed outbox — a second one would silently take over the IOutboxStore registration, " +
                    "leaving the first module's rows claimed by nobody. Give each module its own outbox with " +
                    "AddDispatchOutbox<TContext>(moduleKey).");

            // Keys compare case-sensitively, so "Orders" and "orders" count as two separate
            // modules.
            if (existingModuleKey is not null && moduleKey is not null
                && string.Equals(existingModuleKey, moduleKey, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"An outbox is already registered for moduleKey '{moduleKey}'. Each module needs a " +
                    "distinct key — reusing one collides exactly as two unkeyed registrations would.");

            if ((existingModuleKey is null) != (moduleKey is null))
                throw new InvalidOperationException(
                    "Keyed and unkeyed outbox registrations cannot be mixed in one process: which outbox " +
                    "an unkeyed IOutboxStore injection reaches would depend on registration order. Give " +
                    "every module a moduleKey, or use a single unkeyed outbox.");
        }
    }

    /// <summary>
    /// Shared options + hosted-service + health-check wiring used by both the unkeyed and
    /// keyed form. <paramref name="moduleKey"/> is null for the shared, unkeyed outbox;
    /// when it is set, hosted-service, options, and health check registrations are resolved
    /// via keyed lookups.
    /// </summary>
    private static IServiceCollection RegisterOutboxInfrastructure(
        IServiceCollection services, string? moduleKey, Action<OutboxDispatcherOptions>? configureOptions)
    {
        var options = new OutboxDispatcherOptions();
        configureOptions?.Invoke(options);
        // Options are built and validated at registration time, so bad settings fail during
        // startup instead of inside the background loop.
        options.Validate();
        var healthCheckName = moduleKey is null ? "dispatch-io-outbox" : $"dispatch-io-outbox-{moduleKey}";

        if (moduleKey is null)
        {
            services.AddSingleton(options);
            // The dispatcher is registered as a singleton and the hosted service resolves that
            // same instance, so the health check reads the LastPollTime of the running loop.
            services.AddSingleton<OutboxDispatcherService>();
            services.AddHostedService<OutboxDispatcherService>(sp =>
                sp.GetRequiredService<OutboxDispatcherService>());
        }
        else
        {
            services.AddKeyedSingleton(moduleKey, options);
            // This is built by hand because the dispatcher must receive its keyed options and the
            // module key, which plain constructor injection cannot supply.
            services.AddKeyedSingleton(moduleKey, (sp, _) =>
                new OutboxDispatcherService(
                    sp.GetRequiredService<IServiceScopeFactory>(),
                    sp.GetRequiredKeyedService<OutboxDispatcherOptions>(moduleKey),
                    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<OutboxDispatcherService>>(),
                    moduleKey));
            // A plain IHostedService registration is used so several keyed dispatchers can each
            // add a hosted service entry; each one forwards to its keyed singleton.
            services.AddSingleton<IHostedService>(sp =>
                sp.GetRequiredKeyedService<OutboxDispatcherService>(moduleKey));
        }

        // Health check names must be unique, so keyed outboxes append the module key to the name.
        services.AddHealthChecks()
            .Add(new HealthCheckRegistration(
                name: healthCheckName,
                factory: sp => moduleKey is null
                    ? new OutboxHealthCheck(
                        sp.GetRequiredService<OutboxDispatcherService>(),
                        sp.GetRequiredService<OutboxDispatcherOptions>())
                    : new OutboxHealthCheck(
                        sp.GetRequiredKeyedService<OutboxDispatcherService>(moduleKey),
                        sp.GetRequiredKeyedService<OutboxDispatcherOptions>(moduleKey)),
                failureStatus: default,
                tags: null));

        return services;
    }

    /// <summary>
    /// Registers the dead-letter store: a <see cref="DeadLetterDbContext"/> factory configured
    /// per <paramref name="configureDb"/>, and <see cref="EfCoreDeadLetterStore"/> exposed as an
    /// <see cref="IDeadLetterStore"/>.
    /// </summary>
    /// <param name="services">The service collection to add registrations to.</param>
    /// <param name="configureDb">Configures the <see cref="DbContextOptionsBuilder"/> for the dead-letter DbContext.</param>
    /// <returns>The service collection for chaining.</returns>
    /// <remarks>
    /// The DbContext is registered through a singleton factory rather than as a scoped context,
    /// so it can also be created from consumers outside a scope; the store itself is scoped.
    /// </remarks>
    public static IServiceCollection AddDispatchDeadLetter(
        this IServiceCollection services,
        Action<DbContextOptionsBuilder> configureDb)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configureDb);

        // A singleton factory lets singletons and code outside any scope create contexts; each
        // created context must be disposed by whoever creates it.
        services.AddDbContextFactory<DeadLetterDbContext>(configureDb, ServiceLifetime.Singleton);
        services.AddScoped<IDeadLetterStore, EfCoreDeadLetterStore>();
        return services;
    }
}
