namespace ValraVan.MCP.Server.Middleware;

/// <summary>
/// The tier whose limit applied to an MCP request.
/// </summary>
public enum RateLimitTier
{
    /// <summary>
    /// Explicit values keep each tier's number fixed if members are reordered.
    /// </summary>
    User = 0,
    Client = 1,
    Ip = 2
}
