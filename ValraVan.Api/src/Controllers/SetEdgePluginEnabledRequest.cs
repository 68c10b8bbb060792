/*
 * Positional record whose single boolean, Enabled, is fixed through its constructor.
 */
namespace ValraVan.Api.Controllers;

public record SetEdgePluginEnabledRequest(bool Enabled);
