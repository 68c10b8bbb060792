namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// The local principal that sync commands from a device or peer run as (section <c>Sync:CommandActor</c>);
/// unconfigured, the instance accepts no commands.
/// </summary>
public sealed class SyncCommandActorOptions
{
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;

    /// <summary>True when both a tenant and a user are set.</summary>
    public bool Configured => !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(UserId);
}
