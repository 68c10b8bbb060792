using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Extension methods for registering storage health checks in the dependency injection container.
/// </summary>
public static class StorageHealthCheckExtensions
{
    // Default values
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This array is public and mutable and is shared by every registration that takes the default.
    /// </summary>
    public static readonly string[] DefaultTags = new[] { "storage", "ready" };

    /// <summary>
    /// Adds a health check for a storage connection manager.
    /// </summary>
    /// <typeparam name="TConnectionManager">The storage connection manager type.</typeparam>
    /// <param name="builder">The health checks builder.</param>
    /// <param name="name">The name for this health check.</param>
    /// <param name="failureStatus">The status to report when the health check fails. Defaults to Unhealthy.</param>
    /// <param name="tags">Tags to assign to this health check.</param>
    /// <param name="timeout">The timeout for the health check. Defaults to 5 seconds.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/> for chaining.</returns>
    public static IHealthChecksBuilder AddStorageHealthCheck<TConnectionManager>(
        this IHealthChecksBuilder builder,
        string name,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
        where TConnectionManager : class, IStorageConnectionManager
    {
        // The name is required here because it is both the registration name and the check's Name,
        // which the aggregate uses as a data key prefix.
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(name);

        // The manager is resolved from the container each time the factory runs. This is unlike
        // the instance overload, which reuses one check object.
        return builder.Add(new HealthCheckRegistration(
            name,
            sp => new StorageHealthCheck(sp.GetRequiredService<TConnectionManager>(), name),
            failureStatus,
            tags ?? DefaultTags,
            timeout ?? DefaultTimeout));
    }

    /// <summary>
    /// Adds a health check for a storage connection manager instance.
    /// </summary>
    /// <param name="builder">The health checks builder.</param>
    /// <param name="connectionManager">The storage connection manager instance.</param>
    /// <param name="name">Optional name. If null, uses connectionManager.ProviderType.</param>
    /// <param name="failureStatus">The status to report when the health check fails. Defaults to Unhealthy.</param>
    /// <param name="tags">Tags to assign to this health check.</param>
    /// <param name="timeout">The timeout for the health check. Defaults to 5 seconds.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/> for chaining.</returns>
    public static IHealthChecksBuilder AddStorageHealthCheck(
        this IHealthChecksBuilder builder,
        IStorageConnectionManager connectionManager,
        string? name = default,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(connectionManager);

        var healthCheckName = name ?? connectionManager.ProviderType;
        // A single check instance is created now and returned on every run, so it holds this one
        // manager for the application's lifetime.
        var healthCheck = new StorageHealthCheck(connectionManager, healthCheckName);

        return builder.Add(new HealthCheckRegistration(
            healthCheckName,
            _ => healthCheck,
            failureStatus,
            tags ?? DefaultTags,
            timeout ?? DefaultTimeout));
    }

    /// <summary>
    /// Adds a health check for a storage connection manager resolved from the service provider.
    /// </summary>
    /// <param name="builder">The health checks builder.</param>
    /// <param name="name">The name for this health check.</param>
    /// <param name="connectionManagerFactory">Factory function to resolve the connection manager.</param>
    /// <param name="failureStatus">The status to report when the health check fails. Defaults to Unhealthy.</param>
    /// <param name="tags">Tags to assign to this health check.</param>
    /// <param name="timeout">The timeout for the health check. Defaults to 5 seconds.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/> for chaining.</returns>
    public static IHealthChecksBuilder AddStorageHealthCheck(
        this IHealthChecksBuilder builder,
        string name,
        Func<IServiceProvider, IStorageConnectionManager> connectionManagerFactory,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(connectionManagerFactory);

        // The factory runs inside the registration factory. If it throws, the error comes from the
        // health check host and not from StorageHealthCheck's catch.
        return builder.Add(new HealthCheckRegistration(
            name,
            sp => new StorageHealthCheck(connectionManagerFactory(sp), name),
            failureStatus,
            tags ?? DefaultTags,
            timeout ?? DefaultTimeout));
    }

    /// <summary>
    /// Adds an aggregate health check that combines multiple storage connection manager health checks.
    /// </summary>
    /// <param name="builder">The health checks builder.</param>
    /// <param name="name">The name for this aggregate health check.</param>
    /// <param name="requiredConnectionManagerTypes">Connection manager types that must be healthy.</param>
    /// <param name="optionalConnectionManagerTypes">Connection manager types that are optional.</param>
    /// <param name="failureStatus">The status to report when the health check fails. Defaults to Unhealthy.</param>
    /// <param name="tags">Tags to assign to this health check.</param>
    /// <param name="timeout">The timeout for the health check. Defaults to 10 seconds.</param>
    /// <returns>The <see cref="IHealthChecksBuilder"/> for chaining.</returns>
    public static IHealthChecksBuilder AddAggregateStorageHealthCheck(
        this IHealthChecksBuilder builder,
        string name,
        IEnumerable<Type> requiredConnectionManagerTypes,
        IEnumerable<Type>? optionalConnectionManagerTypes = default,
        HealthStatus? failureStatus = default,
        IEnumerable<string>? tags = default,
        TimeSpan? timeout = default)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(requiredConnectionManagerTypes);

        // The type lists are copied at registration, so later changes by the caller do not affect
        // which managers are checked.
        var requiredTypes = requiredConnectionManagerTypes.ToList();
        var optionalTypes = optionalConnectionManagerTypes?.ToList() ?? new List<Type>();

        return builder.Add(new HealthCheckRegistration(
            name,
            sp =>
            {
                // A missing required service throws from GetRequiredService. A registered type
                // that does not implement IStorageConnectionManager fails the cast.
                var requiredChecks = requiredTypes
                    .Select(t => (IStorageConnectionManager)sp.GetRequiredService(t))
                    .Select(cm => new StorageHealthCheck(cm))
                    .ToList();

                // Optional types that are unregistered, or do not implement the interface, are
                // silently left out instead of failing.
                var optionalChecks = optionalTypes
                    .Select(t => sp.GetService(t) as IStorageConnectionManager)
                    .Where(cm => cm != null)
                    .Select(cm => new StorageHealthCheck(cm!))
                    .ToList();

                // These checks are created without explicit names, so each is named by its
                // ProviderType. Several managers of one provider type therefore overwrite each
                // other's entries in the aggregate data.
                return new AggregateHealthCheck(requiredChecks, optionalChecks);
            },
            failureStatus,
            tags ?? new[] { "storage", "aggregate", "ready" },
            timeout ?? TimeSpan.FromSeconds(10)));
    }
}
