using System.Text.Json;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Provides serialization and deserialization utilities for Vault secrets.
/// </summary>
internal static class VaultSecretSerializer
{
    private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Applies serialization to a Data Map from a singular primitive object.
    /// </summary>
    public static IDictionary<string, object> ToDataMap<T>(T value) where T : class
    {
        // A string is wrapped under the single key "value".
        if (value is string sValue)
            return new Dictionary<string, object> { ["value"] = sValue };
        
        var json = JsonSerializer.Serialize(value, s_jsonOptions);
        var deserialized = JsonSerializer.Deserialize<Dictionary<string, object>>(json, s_jsonOptions);

        // A JSON null result becomes an empty map.
        return deserialized ?? [];
    }

    /// <summary>
    /// Applies deserialization from a Data Map to a model.
    /// </summary>
    public static T FromDataMap<T>(IDictionary<string, object> data) where T : class
    {
        var values = new Dictionary<string, object>();
        foreach (var kvp in data)
        {
            // Every value is kept as-is, so nested objects and numbers reach
            // Deserialize with their JSON types.
            values[kvp.Key] = kvp.Value;
        }
        var json = JsonSerializer.Serialize(values, s_jsonOptions);

        // Property names are matched case-insensitively, and a null result is suppressed rather
        // than checked.
        return JsonSerializer.Deserialize<T>(json, s_jsonOptions)!;
    }
}
