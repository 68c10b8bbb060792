/*
 * Picks a module's topology from the configuration key Modules:{type name}:Topology, parsed
 * case-insensitively. A missing, blank or unparseable value falls back to InProcess.
 */
using Microsoft.Extensions.Configuration;

namespace Dispatch.Modules;

public sealed class ConfigurationModuleTopologyProvider : IModuleTopologyProvider
{
    private readonly IConfiguration _configuration;

    public ConfigurationModuleTopologyProvider(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
    }

    public ModuleTopology GetTopology(Type moduleType)
    {
        ArgumentNullException.ThrowIfNull(moduleType);

        // Uses the short type name without its namespace, so two module types with the same name
        // read one setting.
        var configured = _configuration[$"Modules:{moduleType.Name}:Topology"];
        if (string.IsNullOrWhiteSpace(configured))
        {
            return ModuleTopology.InProcess;
        }

        return Enum.TryParse<ModuleTopology>(configured, ignoreCase: true, out var topology)
            ? topology
            : ModuleTopology.InProcess;
    }
}
