namespace Dispatch.IO;

/// <summary>Turns messages into bytes for storage and transport, and back.</summary>
public interface IMessageSerializer
{
    /// <summary>Serializes <paramref name="value"/> as its declared type <typeparamref name="T"/>.</summary>
    byte[] Serialize<T>(T value);

    /// <summary>
    /// Reads a message of <paramref name="type"/>; throws <see cref="System.Text.Json.JsonException"/> for
    /// malformed data and <see cref="InvalidOperationException"/> when it holds no message.
    /// </summary>
    object Deserialize(byte[] data, Type type);
}
