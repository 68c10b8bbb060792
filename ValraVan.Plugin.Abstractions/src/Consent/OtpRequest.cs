/*
 * Holds what is needed to start a consent OTP challenge: plugin, capability, operation and
 * correlation id are required, and user, tenant and description may be null.
 */
namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// Initiation context for a consent OTP challenge.
/// </summary>
public record OtpRequest
{
    public required string PluginName { get; init; }
    public required string Capability { get; init; }
    public required PluginOperation Operation { get; init; }
    public required string CorrelationId { get; init; }
    public string? Description { get; init; }
    public string? UserId { get; init; }
    public string? TenantId { get; init; }
    public CallerChannel Channel { get; init; }
}
