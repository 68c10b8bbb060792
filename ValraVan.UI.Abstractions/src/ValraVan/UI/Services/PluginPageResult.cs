using System.Text.Json;

namespace ValraVan.UI.Services;

/// <summary>
/// Outcome of a plugin operation called from a page: the returned document on success, or the
/// error, its code (e.g. a consent challenge) and any error payload (e.g. per-field validation errors).
/// </summary>
public sealed record PluginPageResult
{
    public bool Success { get; init; }
    public JsonDocument? Data { get; init; }
    public string? Error { get; init; }
    public string? ErrorCode { get; init; }
    public JsonDocument? ErrorData { get; init; }

    /// <summary>A successful result carrying <paramref name="data"/> (may be null).</summary>
    public static PluginPageResult Ok(JsonDocument? data) => new() { Success = true, Data = data };

    /// <summary>A failed result.</summary>
    public static PluginPageResult Fail(string error, string? errorCode = null, JsonDocument? errorData = null)
        => new() { Success = false, Error = error, ErrorCode = errorCode, ErrorData = errorData };
}
