/*
 * Lets a caller request Refresh and subscribe to the Refreshed event.
 */
namespace ValraVan.Application.Abstractions.MultiTenant;

public interface IWorkspaceTenantRefresh
{
    void Refresh();

    event Action Refreshed;
}
