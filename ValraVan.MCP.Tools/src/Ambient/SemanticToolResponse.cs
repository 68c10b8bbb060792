using System.Text.Json;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient;

/// <summary>
/// The JSON envelope ambient MCP tools answer with: <c>{"success":true,"data":...}</c> or
/// <c>{"success":false,"error":"...","code":"..."}</c>, camel-cased.
/// </summary>
public static class SemanticToolResponse
{
    /// <summary>Success envelope around <paramref name="data"/>.</summary>
    public static string Ok(object? data) =>
        JsonSerializer.Serialize(new { success = true, data }, SafeJson.CamelCase);

    /// <summary>Failure envelope with a message and an optional error code.</summary>
    public static string Error(string message, string? code = null) =>
        JsonSerializer.Serialize(new { success = false, error = message, code }, SafeJson.CamelCase);

    /// <summary>Success envelope of the value, or failure envelope of the error.</summary>
    public static string FromResult<T>(Result<T> result) =>
        result.IsSuccess ? Ok(result.Value) : FromError(result.Error);

    /// <summary>Success envelope without data, or failure envelope of the error.</summary>
    public static string FromResult(Result result) =>
        result.IsSuccess ? Ok(null) : FromError(result.Error);

    private static string FromError(ValraVan.SharedKernel.Error? error) =>
        Error(error?.Message ?? "Unknown error", error?.Code);
}
