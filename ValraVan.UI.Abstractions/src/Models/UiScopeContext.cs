namespace ValraVan.UI.Abstractions.Models;

/// <summary>Who a plugin page call is made for: the signed-in user and tenant.</summary>
public sealed record UiScopeContext
{
    public required string UserId { get; init; }
    public required string TenantId { get; init; }
    public string? Email { get; init; }
    public string? ProjectId { get; init; }
}
