/*
 * Keeps, for each allowed service name, a list of the plugin implementations registered for it,
 * and picks one of them on request. Register validates the name against AllowedDriverServices and
 * appends to that service's list. Resolve, HasOverride and ListAll only read the lists. The
 * dictionary itself is concurrent, and each list is guarded by locking on the list object, so
 * every read and write of a list happens inside lock(list).
 */
using System.Collections.Concurrent;
using ValraVan.Plugin.Abstractions.Manifest;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Plugin.Host.Manifest;

public sealed class DriverServiceRegistry
{
    private readonly IConfiguration? _configuration;
    /// <summary>
    /// Keys compare case-insensitively, like the allowed-name set, so "IBlobStore" and "iblobstore"
    /// share one list.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<DriverRegistration>> _registrations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Without a configuration, no admin override is ever applied and Resolve chooses by priority
    /// alone.
    /// </summary>
    public DriverServiceRegistry(IConfiguration? configuration = null)
    {
        _configuration = configuration;
    }

    public void Register(string pluginName, ServiceProvision provision, object implementation,
        Func<CancellationToken, Task<bool>>? healthProbe = null)
    {
        ArgumentNullException.ThrowIfNull(pluginName);
        ArgumentNullException.ThrowIfNull(provision);
        ArgumentNullException.ThrowIfNull(implementation);

        if (!AllowedDriverServices.Services.Contains(provision.Service))
        {
            throw new ArgumentException($"Service '{provision.Service}' is not in the allowed driver services set.", nameof(provision));
        }

        var registration = new DriverRegistration(
            pluginName,
            provision.Service,
            provision.Priority,
            provision.Fallback,
            implementation,
            healthProbe);

        // A new service gets a fresh one-element list. An existing list is extended under its lock
        // because other threads may be reading it. A second registration by the same plugin is
        // kept as a separate entry, not merged.
        _registrations.AddOrUpdate(
            provision.Service,
            _ => [registration],
            (_, list) =>
            {
                lock (list)
                {
                    list.Add(registration);
                }

                return list;
            });
    }

    /// <summary>
    /// Returns null when no plugin is registered for the name, or when its list is empty.
    /// </summary>
    public DriverRegistration? Resolve(string serviceName)
    {
        if (!_registrations.TryGetValue(serviceName, out var registrations))
        {
            return null;
        }

        lock (registrations)
        {
            if (registrations.Count == 0)
            {
                return null;
            }

            // Admin override via config: "ServiceOverrides:{service}" = "pluginName"
            var overridePluginName = _configuration?[$"ServiceOverrides:{serviceName}"];
            if (!string.IsNullOrEmpty(overridePluginName))
            {
                // If the configured plugin name matches no registration, the override is ignored
                // and priority decides.
                var overridden = registrations.FirstOrDefault(r =>
                    string.Equals(r.PluginName, overridePluginName, StringComparison.OrdinalIgnoreCase));
                if (overridden is not null)
                {
                    return overridden;
                }
            }

            // The highest Priority wins. OrderByDescending is stable, so on a tie the earliest
            // registration wins. For example, A=5, B=10 and C=10, registered in that order,
            // resolve to B.
            return registrations.OrderByDescending(r => r.Priority).First();
        }
    }

    /// <summary>
    /// Returns true whenever at least one registration exists for the service, whether or not a
    /// configuration override is set.
    /// </summary>
    public bool HasOverride(string serviceName)
    {
        if (!_registrations.TryGetValue(serviceName, out var registrations))
        {
            return false;
        }

        lock (registrations)
        {
            return registrations.Count > 0;
        }
    }

    /// <summary>
    /// Builds a new list copied one service at a time, so later registrations do not change it. It
    /// is not a single atomic view across all services.
    /// </summary>
    public IReadOnlyList<DriverRegistration> ListAll()
    {
        var result = new List<DriverRegistration>();
        foreach (var kvp in _registrations)
        {
            lock (kvp.Value)
            {
                result.AddRange(kvp.Value);
            }
        }

        return result;
    }
}
