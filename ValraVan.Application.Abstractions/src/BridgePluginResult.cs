#nullable enable
namespace ValraVan.Application.Abstractions;

/// <summary>
/// Server-side outcome of a <c>plugin_action</c> relay. The bridge
/// MAY return either a typed success body or a typed error; the WebSocket
/// handler maps both shapes into a [McpTool]'d reply so SE's built-in MCP client
/// sees a deterministic CallToolResult envelope. Tracked successful results
/// surface as plain CallToolResult instances; tracked failures carry the
/// PluginErrorCode vocabulary as a structured text block so SE can route them
/// to the model.
/// </summary>
public sealed record BridgePluginResult(
    bool Success,
    string? ResultJson,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// A success carries only the JSON body, and ErrorCode and ErrorMessage are null.
    /// </summary>
    public static BridgePluginResult Ok(string resultJson) =>
        new(Success: true, ResultJson: resultJson, ErrorCode: null, ErrorMessage: null);

    /// <summary>
    /// A failure carries only a code and message, and ResultJson is null, so check Success before
    /// reading it.
    /// </summary>
    public static BridgePluginResult Failed(string code, string message) =>
        new(Success: false, ResultJson: null, ErrorCode: code, ErrorMessage: message);
}
