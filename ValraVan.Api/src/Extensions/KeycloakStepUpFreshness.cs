namespace ValraVan.Api.Extensions;

/// <summary>
/// Marker type for the step-up freshness endpoints; it serves as their
/// logger category.
/// </summary>
public sealed class KeycloakStepUpFreshness
{
}
