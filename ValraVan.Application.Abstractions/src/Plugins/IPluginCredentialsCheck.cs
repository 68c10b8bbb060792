/*
 * Reports whether a plugin, identified by key, is configured for the given scope.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Plugins;

public interface IPluginCredentialsCheck
{
    Task<bool> IsConfiguredAsync(string pluginKey, ScopeContext scope, CancellationToken ct);
}
