using System.Text.Json;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     JSON-based value serializer for configuration values.
/// </summary>
internal static class ConfigurationValueSerializer
{
    /// <summary>
    ///     Serializes a value to JSON string.
    /// </summary>
    public static string Serialize<T>(T value)
    {
        // Strings are stored as they are, not as JSON, so "abc" is kept as abc rather than
        // "\"abc\"".
        if (value is string str)
        {
            return str;
        }

        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    ///     Deserializes a JSON string to a typed value.
    /// </summary>
    public static T? Deserialize<T>(string value)
    {
        // This mirrors Serialize; for any other T the stored text has to be valid JSON for T or
        // JsonSerializer throws.
        if (typeof(T) == typeof(string))
        {
            return (T)(object)value;
        }

        return JsonSerializer.Deserialize<T>(value);
    }
}
