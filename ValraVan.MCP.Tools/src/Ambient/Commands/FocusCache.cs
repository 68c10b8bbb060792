using System.Collections.Concurrent;
using ModelContextProtocol.Server;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

    /// <summary>
    /// Request model for focus cache operations.
    /// </summary>
    /// <param name="Op">Operation type: set, get, clear, or list.</param>
    /// <param name="FocusKey">Key for the focus cache section.</param>
    /// <param name="ObjectKey">Key for the object (required for 'set' and 'get').</param>
    /// <param name="Value">Value to cache (required for 'set').</param>
    /// <param name="TtlSeconds">Optional time-to-live in seconds.</param>
    public record FocusCacheRequest(
        string Op,
        string FocusKey,
        string? ObjectKey = null,
        string? Value = null,
        int? TtlSeconds = null);
    
    /// <summary>
    /// Response model for focus cache operations.
    /// </summary>
    /// <param name="Status">Operation status: "ok" or "error".</param>
    /// <param name="Message">Optional message describing the result or error.</param>
    /// <param name="Value">The cached value when op='get'.</param>
    /// <param name="Entries">Dictionary of key-value pairs when op='list'.</param>
    /// <param name="Count">Number of entries affected or returned.</param>
    public record FocusCacheResponse(
        string Status,
        string? Message = null,
        string? Value = null,
        Dictionary<string, string>? Entries = null,
        int? Count = null);
