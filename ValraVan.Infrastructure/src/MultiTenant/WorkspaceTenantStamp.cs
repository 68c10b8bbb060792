using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions.MultiTenant;

namespace ValraVan.Infrastructure.MultiTenant;

/// <summary>
/// Adapts the host's workspace tenant abstraction to the storage kernel's
/// <see cref="ITenantStamp"/>.
/// </summary>
public sealed class WorkspaceTenantStamp : ITenantStamp
{
    private readonly IWorkspaceTenant _workspace;
    public WorkspaceTenantStamp(IWorkspaceTenant workspace) => _workspace = workspace;
    /// <summary>
    /// Passes the workspace tenant id through on every read, so stamps follow whatever tenant the
    /// workspace reports at the moment of the call.
    /// </summary>
    public string TenantId => _workspace.TenantId;
}
