/*
 * Holds the outcome of one edge call: either success with result JSON, or failure with an error
 * code and message.
 */
namespace ValraVan.Plugin.Abstractions.Edge;

public sealed record BridgeEdgeResult(
    bool Success,
    string? ResultJson,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static BridgeEdgeResult Ok(string resultJson) =>
        new(true, resultJson, null, null);

    /// <summary>
    /// A failure never carries ResultJson; it is always null.
    /// </summary>
    public static BridgeEdgeResult Failed(string code, string message) =>
        new(false, null, code, message);
}
