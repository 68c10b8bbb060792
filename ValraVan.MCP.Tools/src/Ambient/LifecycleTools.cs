/*
 * Exposes one MCP tool that fires a named transition on an entity governed by a lifecycle scheme.
 * The tool puts all of its arguments into one LifecycleFireRequest, awaits the injected fire
 * handler with the caller's CancellationToken, and returns the result through
 * SemanticToolResponse.FromResult. Guard checks, form validation and effects are all left to the
 * handler, so this class only shapes the request.
 */
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// Lifecycle fire tool — the MCP twin of POST /api/lifecycle/schemes/.../fire. Agent-native: the
/// governance rules are served (lifecycle_scheme_get), the fire executes them honestly. Thin shim;
/// all orchestration is on the engine.
/// </summary>
[Authorize]
[McpServerToolType]
public sealed class LifecycleTools(ILifecycleFireCommandHandler fire)
{
    private readonly ILifecycleFireCommandHandler _fire = fire;

    /// <summary>
    /// The ordering rule stated here, with effects running before the state flips, and the list of
    /// rejection reasons are both carried out by the handler. This method only forwards the
    /// arguments.
    /// </summary>
    [Description("Fire a named lifecycle transition on an entity governed by a registered scheme.\n\n" +
                 "Moves the entity along the scheme's state graph; the transition's effects (plugin ops / webhooks /\n" +
                 "set-field) run as a saga BEFORE the state flips. A guard condition, an illegal transition from the\n" +
                 "current state, or a missing adapter is rejected (the error code says which).\n\n" +
                 "Args:\n" +
                 "- schemeId: the lifecycle scheme, e.g. 'plm-product-publish'\n" +
                 "- entityId: the governed entity's id (e.g. a product GUID)\n" +
                 "- transition: the transition name, e.g. 'submit' / 'publish' / 'retire'\n" +
                 "- schemeVersion (optional): pin a scheme version; omit for the latest\n" +
                 "- entityType (optional): the entity-type label; defaults to the scheme's adapter key\n" +
                 "- formInput (optional): a flat JSON object of the transition form's field values, e.g.\n" +
                 "  '{\"reason\":\"price change\",\"approvedBy\":\"asmith\"}'. Validated server-side against the\n" +
                 "  transition's form before effects run.\n\n" +
                 "Returns: SchemeId, SchemeVersion, EntityId, Transition, FromState, ToState.")]
    [McpServerTool(Title = "LifecycleFire", ReadOnly = false)]
    public async Task<string> lifecycle_fire(
        [Description("Lifecycle scheme id, e.g. 'plm-product-publish'")] string schemeId,
        [Description("Governed entity id (e.g. a product GUID)")] string entityId,
        [Description("Transition name, e.g. 'submit' / 'publish'")] string transition,
        [Description("Optional scheme version to pin; omit for latest")] int? schemeVersion = null,
        [Description("Optional entity-type label; defaults to the scheme's adapter key")] string? entityType = null,
        [Description("Optional flat JSON object of the transition form's field values")] string? formInput = null,
        CancellationToken ct = default)
    {
        // The arguments are passed in the record's positional order: schemeId, entityId,
        // transition, schemeVersion, entityType, formInput. Omitted optionals arrive as null. For
        // example, a call with only the three required names yields null schemeVersion, entityType
        // and formInput, which the description defines as the latest version and the scheme's
        // adapter key. formInput stays a raw JSON string and is not parsed here.
        var result = await _fire.HandleAsync(
            new LifecycleFireRequest(schemeId, entityId, transition, schemeVersion, entityType, formInput), ct)
            .ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }
}
