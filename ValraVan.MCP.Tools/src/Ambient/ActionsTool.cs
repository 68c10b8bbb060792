/*
 * Exposes the action catalog as a read-only MCP tool that packs its three optional filters into an
 * ActionsListRequest, awaits the injected handler and returns its Result rendered by
 * SemanticToolResponse.FromResult.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>MCP listing of the host's action catalog.</summary>
[Authorize]
[McpServerToolType]
public sealed class ActionsTool(IActionsCommandHandler handler)
{
    /// <summary>
    /// A filter left out is passed on as null; how filters match entries is decided by the handler,
    /// not here.
    /// </summary>
    [Description("List the actions the host can perform (plugin operations and core actions), optionally " +
                 "filtered by binding, intent or source. Each entry names its id, intent, cost class and whether it is destructive.")]
    [McpServerTool(Title = "Actions", ReadOnly = true)]
    public async Task<string> actions(
        [Description("Optional binding filter")] string? binding = null,
        [Description("Optional intent filter")] string? intent = null,
        [Description("Optional source filter (plugin key)")] string? source = null,
        CancellationToken ct = default)
        => SemanticToolResponse.FromResult(await handler.HandleAsync(
            new ActionsListRequest(binding, intent, source), ct).ConfigureAwait(false));
}
