using System.Text.Json;

namespace ValraVan.SharedKernel;

/// <summary>
/// Shared JSON settings with a bounded nesting depth, so untrusted input cannot drive the
/// reader into deep recursion.
/// </summary>
public static class SafeJson
{
    /// <summary>Maximum nesting depth accepted when reading JSON.</summary>
    public const int MaxDepth = 64;

    /// <summary>Document options for <see cref="JsonDocument"/> / <c>JsonNode</c> parsing.</summary>
    public static readonly JsonDocumentOptions SafeDocumentOptions = new() { MaxDepth = MaxDepth };

    /// <summary>
    /// Serializer options that write the declared property names and read names
    /// case-insensitively, so camelCase payloads (e.g. a webhook's <c>eventId</c>) bind.
    /// </summary>
    public static readonly JsonSerializerOptions SafeSerializerOptions = new()
    {
        MaxDepth = MaxDepth,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Serializer options with camelCase property names; reads match names case-insensitively.</summary>
    public static readonly JsonSerializerOptions CamelCase = new()
    {
        MaxDepth = MaxDepth,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Parses <paramref name="json"/> with <see cref="SafeDocumentOptions"/>.</summary>
    public static JsonDocument Parse(string json) => JsonDocument.Parse(json, SafeDocumentOptions);
}
