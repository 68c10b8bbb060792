/*
 * Immutable positional record that ties an agent, model and role to the time of a contribution.
 */
namespace ValraVan.Application.Abstractions.Models;

public record DrillAttribution(
    string Agent,
    string Model,
    string Role,
    DateTime ContributedAt);
