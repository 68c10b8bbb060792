/*
 * Deploys a plugin draft by its id and returns a deployment result.
 */
namespace ValraVan.Application.Abstractions.Plugins;

public interface IPluginDeploymentService
{
    Task<PluginDeploymentResult> DeployAsync(string draftId, CancellationToken ct = default);
}
