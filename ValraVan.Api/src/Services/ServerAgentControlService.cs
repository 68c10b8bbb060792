/*
 * Lets UI pages read and flip the halt switch for the current identity's tenant by passing that
 * tenant id to ITenantHaltSwitch. The tenant id is read on every call, never cached, so each
 * result follows the identity context at call time.
 */
using ValraVan.Application.Abstractions.Agents;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiAgentControlService"/> implementation.
/// Bridges <see cref="ITenantHaltSwitch"/> (FN5.4) into the
/// UI-Abstractions contract so Blazor activity pages can flip the per-tenant
/// agent-invocation kill-switch without referencing Application/Infrastructure.
/// </summary>
public sealed class ServerAgentControlService : IUiAgentControlService
{
    private readonly ITenantHaltSwitch _haltSwitch;
    private readonly IIdentityContext _identity;

    public ServerAgentControlService(ITenantHaltSwitch haltSwitch, IIdentityContext identity)
    {
        _haltSwitch = haltSwitch;
        _identity = identity;
    }

    public Task<bool> IsHaltedAsync(CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // With no tenant id, reading reports not halted instead of failing, while setting the
        // switch throws below.
        if (string.IsNullOrEmpty(tenantId)) return Task.FromResult(false);
        return _haltSwitch.IsHaltedAsync(tenantId, ct);
    }

    public Task SetHaltedAsync(bool halted, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId))
            throw new InvalidOperationException("Tenant context missing — cannot flip the kill-switch.");

        // The recorded actor is the email, then the user id, then the literal "unknown", so a
        // caller with no email is still identified by user id.
        var actor = _identity.Email ?? _identity.UserId ?? "unknown";
        return _haltSwitch.SetHaltedAsync(tenantId, halted, actor, ct);
    }
}
