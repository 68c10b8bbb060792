/*
 * Holds the provider id string that names the bridge provider.
 */
namespace ValraVan.Application.Abstractions;

public static class WellKnownAgentProviders
{
    public const string Bridge = "bridge";
}
