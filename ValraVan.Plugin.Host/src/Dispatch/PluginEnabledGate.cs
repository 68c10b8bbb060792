using Dispatch;
using Microsoft.Extensions.Configuration;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.Host.Dispatch;

/// <summary>
/// Refuses a plugin command whose plugin is listed under <c>Plugins:Disabled</c> (ignoring case)
/// before it reaches consent or the handler.
/// </summary>
public sealed class PluginEnabledGate(IConfiguration configuration) : IPipelineBehavior<IPluginCommand>
{
    public Task HandleAsync(IPluginCommand message, PipelineDelegate next, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);
        var disabled = configuration.GetSection("Plugins:Disabled").Get<string[]>() ?? [];
        if (disabled.Any(id => string.Equals(id?.Trim(), message.PluginName, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Plugin '{message.PluginName}' is disabled (Plugins:Disabled).");
        return next();
    }
}
