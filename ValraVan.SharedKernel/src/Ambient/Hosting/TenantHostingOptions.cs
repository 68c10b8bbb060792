namespace ValraVan.Ambient.Abstractions.Hosting;

/// <summary>
/// The hosting tenant of this deployment, bound from the "Tenant" configuration section.
/// Tenancy is always on; these values only name the host tenant and where it is reached.
/// </summary>
public sealed class TenantHostingOptions
{
    /// <summary>The host tenant id; null or empty when none is configured.</summary>
    public string? Id { get; set; }

    /// <summary>The public hostname (no scheme), e.g. <c>acme.example.com</c>.</summary>
    public string? PrimaryHostname { get; set; }

    /// <summary>The public base URL; when null, callers derive <c>https://{PrimaryHostname}</c>.</summary>
    public string? PublicBaseUrl { get; set; }
}
