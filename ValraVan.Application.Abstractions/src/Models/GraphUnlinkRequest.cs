/*
 * Names the graph link to remove by its link id.
 */
namespace ValraVan.Application.Abstractions.Models;

public record GraphUnlinkRequest(string LinkId);
