/*
 * Tenant holds one tenant's naming for its identity realm, secret namespace and database, plus
 * per-tenant setting overrides, and guards changes to its lifecycle status. Create always starts a
 * tenant as Active. Suspend is allowed only from Active, Activate only from Suspended or
 * Provisioning, and Disable from any status except Disabled; a disallowed move throws
 * InvalidOperationException and changes nothing. Each mutator also sets UpdatedAt to the current
 * UTC time.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Entities;

/// <summary>
/// Represents a tenant in the multi-tenant system.
/// </summary>
public class Tenant : IEntity
{
    /// <summary>
    /// Id is a new GUID string for each instance and is separate from TenantId, which Create takes
    /// from the caller.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string TenantId { get; private set; } = string.Empty;
    public string TenantName { get; private set; } = string.Empty;
    public string IdentityRealm { get; private set; } = string.Empty;
    public string SecretNamespace { get; private set; } = string.Empty;
    public string DatabaseName { get; private set; } = string.Empty;
    public string DatabaseRole { get; private set; } = string.Empty;
    public TenantStatus Status { get; private set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// Per-tenant setting overrides merged into TenantContext.Settings at login.
    /// These are the most specific level in the three-tier hierarchy:
    /// instance-level defaults (LLM_PROVIDER env var) &lt; per-user (user_settings) &lt; per-tenant (this).
    /// Example: "LLM_PROVIDER" -> "OpenRouter".
    /// </summary>
    public Dictionary<string, string> Settings { get; private set; } = new();

    public void MarkAsUpdated()
    {
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets UpdatedAt to exactly the given value, with no check against CreatedAt or the current
    /// time.
    /// </summary>
    public void MarkAsUpdated(DateTime timestamp)
    {
        UpdatedAt = timestamp;
    }

    public static Tenant Create(
        string tenantId,
        string tenantName,
        string identityRealm,
        string secretNamespace,
        string databaseName,
        string databaseRole)
    {
        return new Tenant
        {
            TenantId = tenantId,
            TenantName = tenantName,
            IdentityRealm = identityRealm,
            SecretNamespace = secretNamespace,
            DatabaseName = databaseName,
            DatabaseRole = databaseRole,
            Status = TenantStatus.Active
        };
    }

    public void Suspend()
    {
        if (Status != TenantStatus.Active)
            throw new InvalidOperationException($"Cannot suspend tenant in {Status} status. Only Active tenants can be suspended.");

        Status = TenantStatus.Suspended;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        // Provisioning and Suspended both lead to Active; calling this on an Active tenant throws
        // rather than doing nothing.
        if (Status != TenantStatus.Suspended && Status != TenantStatus.Provisioning)
            throw new InvalidOperationException($"Cannot activate tenant in {Status} status. Only Suspended or Provisioning tenants can be activated.");

        Status = TenantStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Disable()
    {
        // A second Disable call throws instead of being ignored.
        if (Status == TenantStatus.Disabled)
            throw new InvalidOperationException("Tenant is already disabled.");

        Status = TenantStatus.Disabled;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateName(string name)
    {
        // Null throws, but an empty string is accepted.
        TenantName = name ?? throw new ArgumentNullException(nameof(name));
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateSettings(Dictionary<string, string> settings)
    {
        // Replaces the whole dictionary instead of merging keys, so any override missing from the
        // argument is dropped.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        UpdatedAt = DateTime.UtcNow;
    }
}
