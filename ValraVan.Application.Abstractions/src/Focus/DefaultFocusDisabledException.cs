using System;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Thrown by the <c>_default</c> resolver when the tenant has not switched the
/// <c>DefaultFocus</c> setting on. A typed application exception, not a web-mapped
/// result code.
/// </summary>
public sealed class DefaultFocusDisabledException : InvalidOperationException
{
    /// <summary>The caller's tenant, for the rendering layers' log + message.</summary>
    public string TenantId { get; }

    /// <summary>Create the exception for the gated tenant.</summary>
    public DefaultFocusDisabledException(string tenantId)
        : base($"Default focus is disabled for tenant '{tenantId}'. Provide an explicit focusKey or enable the default focus.")
        => TenantId = tenantId;
}
