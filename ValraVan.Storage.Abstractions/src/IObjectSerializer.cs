/*
 * Declares string and byte-array serialization with matching generic and Type-based deserializers.
 * Every method accepts an optional IEventTypeRegistry, so a caller can supply the discriminator
 * mapping when events are involved.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IObjectSerializer
{
    string Serialize(object obj, IEventTypeRegistry? typeRegistry = null);
    byte[] SerializeToBytes(object obj, IEventTypeRegistry? typeRegistry = null);
    T Deserialize<T>(string data, IEventTypeRegistry? typeRegistry = null);
    object Deserialize(string data, Type targetType, IEventTypeRegistry? typeRegistry = null);
    T DeserializeFromBytes<T>(byte[] data, IEventTypeRegistry? typeRegistry = null);
    object DeserializeFromBytes(byte[] data, Type targetType, IEventTypeRegistry? typeRegistry = null);
}
