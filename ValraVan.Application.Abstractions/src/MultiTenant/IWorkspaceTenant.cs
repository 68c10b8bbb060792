/*
 * Exposes the current workspace's tenant id, which may be null.
 */
namespace ValraVan.Application.Abstractions.MultiTenant;

public interface IWorkspaceTenant
{
    string? TenantId { get; }
}
