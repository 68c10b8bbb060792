using System.Text.Json.Nodes;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.MCP.Tools.PluginToolBridge;

/// <summary>
/// One top-level MCP tool backed by a plugin operation: the advertised name, description and
/// input schema, and the plugin key, category and operation a call is dispatched with.
/// </summary>
public sealed record McpToolDescriptor
{
    /// <summary>Sanitized tool name (<c>plugin_category</c>) advertised in <c>tools/list</c>.</summary>
    public required string Name { get; init; }

    /// <summary>Description shown to MCP clients.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>JSON schema of the tool arguments.</summary>
    public required JsonNode InputSchema { get; init; }

    /// <summary>Registry key of the plugin that executes the tool.</summary>
    public required string PluginKey { get; init; }

    /// <summary>Manifest operation category, forwarded as the request's operation string.</summary>
    public required string OperationCategory { get; init; }

    /// <summary>Operation the plugin request carries.</summary>
    public PluginOperation Operation { get; init; }
}
