using System.Text.Json;

namespace Dispatch.IO;

/// <summary>
/// <see cref="IMessageSerializer"/> over System.Text.Json with web defaults (camelCase names,
/// case-insensitive reads).
/// </summary>
public sealed class JsonMessageSerializer : IMessageSerializer
{
    private readonly JsonSerializerOptions _options;

    /// <summary>Creates the serializer with web defaults.</summary>
    public JsonMessageSerializer() : this(new JsonSerializerOptions(JsonSerializerDefaults.Web))
    {
    }

    /// <summary>Creates the serializer with the given options.</summary>
    public JsonMessageSerializer(JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <inheritdoc />
    public byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, _options);

    /// <inheritdoc />
    public object Deserialize(byte[] data, Type type)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(type);

        return JsonSerializer.Deserialize(data, type, _options)
            ?? throw new InvalidOperationException($"The payload holds no {type.Name} (JSON null).");
    }
}
