/*
 * Returns the agent's point of view on one inbox item for the UI. It parses the id, loads the item
 * under an interactive scope, then passes the item and the scope's tenant to IInboxAgentPov and
 * copies the result into a UiAgentPov. An unreadable id or a missing item returns a failed
 * UiAgentPov with a message instead of throwing.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>Server-side agent POV service. Mirrors <see cref="ServerInboxLifecycleService"/>: resolves
/// identity, loads the item, asks <see cref="IInboxAgentPov"/>. Builds its own interactive scope.</summary>
public sealed class ServerInboxAgentPovService : IUiInboxAgentPovService
{
    private readonly IInboxAgentPov _pov;
    private readonly IInboxService _inbox;
    private readonly IIdentityContext _identity;

    public ServerInboxAgentPovService(IInboxAgentPov pov, IInboxService inbox, IIdentityContext identity)
    { _pov = pov; _inbox = inbox; _identity = identity; }

    public async Task<UiAgentPov> AskAsync(string itemId, CancellationToken ct = default)
    {
        // A value that is not a GUID, such as an empty string, stops here before any lookup is
        // made.
        if (!Guid.TryParse(itemId, out var id))
            return new UiAgentPov(false, null, null, null, "That item id is not readable.");

        var scope = _identity.ToInteractiveScope("system");
        var item = await _inbox.GetByIdAsync(scope, id, ct);
        if (item is null) return new UiAgentPov(false, null, null, null, "That item was not found.");

        var res = await _pov.AskAsync(item, scope.TenantId, ct);
        return new UiAgentPov(res.Ok, res.Assessment, res.SuggestedAction, res.Urgency, res.Error);
    }
}
