/*
 * Defines a health status scale that is written to JSON as member names through the generic string
 * enum converter, and a service that returns health for a scope, optionally for one plugin by
 * name.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Plugins;

[JsonConverter(typeof(JsonStringEnumConverter<OperationStatus>))]
public enum OperationStatus
{
    Ok = 0,
    Degraded = 1,
    Broken = 2,
    Unknown = 3,
}

public interface IPluginHealthService
{
    Task<PluginHealthResponse> GetAsync(ScopeContext scope, string? pluginName, CancellationToken ct);
}
