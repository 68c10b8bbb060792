/*
 * Gives MCP clients two tools over lifecycle schemes: one reads a scheme by id and optional
 * version, and the other publishes a new scheme version from JSON. Each tool builds one request
 * record, awaits its dedicated handler with the caller's CancellationToken, and returns the result
 * through SemanticToolResponse.FromResult. Beyond the two handler references, this class keeps no
 * state and applies no rules of its own.
 */
using System.ComponentModel;
using ValraVan.MCP.Tools.McpTools.Ambient.Commands;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// Lifecycle scheme reads and authoring — the MCP tools that close the agent-first loop.
/// Built-ins are listed; tenant schemes are read via the same handler (visible per the invariant).
/// </summary>
[Authorize]
[McpServerToolType]
public sealed class LifecycleSchemeTools(
    ILifecycleSchemeGetCommandHandler get,
    ILifecycleSchemePublishCommandHandler publish)
{
    private readonly ILifecycleSchemeGetCommandHandler _get = get;
    private readonly ILifecycleSchemePublishCommandHandler _publish = publish;

    /// <summary>
    /// version is nullable: null means "latest" and is forwarded as null. The pinned-versus-latest
    /// choice is made by the handler.
    /// </summary>
    [Description("Read a lifecycle scheme — a pinned version, or the latest (built-in or tenant-authored).\r\n\r\n" +
                 "Args: schemeId; version (optional, omit for latest).\r\n" +
                 "Returns: SchemeId, Version, AdapterKey, States[], Transitions[] (id/name/from/to/hasForm/effects).")]
    [McpServerTool(Title = "LifecycleSchemeGet", ReadOnly = true)]
    public async Task<string> lifecycle_scheme_get(
        [Description("Scheme id, e.g. 'plm-product-publish'")] string schemeId,
        [Description("Optional version to pin; omit for latest")] int? version = null,
        CancellationToken ct = default)
    {
        var result = await _get.HandleAsync(new LifecycleSchemeGetRequest(schemeId, version), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }

    /// <summary>
    /// Lint-gated publishing happens in the handler. This method does not parse or check
    /// schemeJson, and it returns whatever Published, Version and LintFindings result the handler
    /// produces.
    /// </summary>
    [Description("Publish a lifecycle scheme as the NEXT immutable version under your tenant. Provide the\r\n" +
                 "full scheme as JSON (states with grants, transitions with condition/form/effects). The publish is gated by\r\n" +
                 "the scheme lints (unreachable/dead-end/illegal-cycle, effect-chain length, applies-to mismatch, form\r\n" +
                 "sanity) — if any finding is returned, the scheme is NOT stored.\r\n\r\n" +
                 "Args: schemeJson — the scheme object as JSON.\r\n" +
                 "Returns: Published (bool), Version (the new version, or the prior latest if blocked), LintFindings[].")]
    [McpServerTool(Title = "LifecycleSchemePublish", ReadOnly = false)]
    public async Task<string> lifecycle_scheme_publish(
        [Description("The full scheme as JSON")] string schemeJson,
        CancellationToken ct = default)
    {
        // The scheme arrives as a raw JSON string and is wrapped unchanged in the request, so
        // malformed JSON is reported through the handler's result rather than by this method.
        var result = await _publish.HandleAsync(new LifecycleSchemePublishRequest(schemeJson), ct).ConfigureAwait(false);
        return SemanticToolResponse.FromResult(result);
    }
}
