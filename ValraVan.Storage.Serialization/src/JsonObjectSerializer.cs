/*
 * Converts objects to and from JSON with System.Text.Json. Every entry point resolves its options
 * through GetOptions: with no registry it uses this instance's default options (camelCase names,
 * case-insensitive reads, nulls omitted, enums as camelCase strings), and with a registry it uses
 * options cached per registry that also carry PolymorphicEventConverter. That converter handles
 * values typed as IDomainEvent, writing a "$type" discriminator ahead of the event's own
 * properties and reading it back to pick the concrete type from the registry. The byte-array and
 * memory overloads forward to the span-based methods.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

using ValraVan.Storage.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Serialization;

/// <summary>
/// JSON implementation of IObjectSerializer using System.Text.Json.
/// Supports type registry for polymorphic serialization.
/// </summary>
public class JsonObjectSerializer : IObjectSerializer
{
	private readonly JsonSerializerOptions _defaultOptions;
	/// <summary>
	/// One options object per registry, built on first use and reused afterwards, so
	/// System.Text.Json can also reuse the type metadata it caches on that options instance.
	/// </summary>
	private static readonly ConcurrentDictionary<IEventTypeRegistry, JsonSerializerOptions> s_registryOptionsCache = new();

	/// <summary>
	/// Initializes a new instance of the <see cref="JsonObjectSerializer"/> class.
	/// </summary>
	public JsonObjectSerializer()
	{
		_defaultOptions = CreateDefaultOptions();
	}

	/// <inheritdoc/>
	public string Serialize(object obj, IEventTypeRegistry? typeRegistry = null)
	{
		ArgumentNullException.ThrowIfNull(obj);

		var options = GetOptions(typeRegistry);
		// Passing the runtime type rather than object makes the properties of derived classes part
		// of the output.
		return JsonSerializer.Serialize(obj, obj.GetType(), options);
	}

	/// <inheritdoc/>
	public byte[] SerializeToBytes(object obj, IEventTypeRegistry? typeRegistry = null)
	{
		ArgumentNullException.ThrowIfNull(obj);

		var options = GetOptions(typeRegistry);
		return JsonSerializer.SerializeToUtf8Bytes(obj, obj.GetType(), options);
	}

	/// <inheritdoc/>
	public void SerializeToBuffer(object obj, IBufferWriter<byte> writer, IEventTypeRegistry? typeRegistry = null)
	{
		ArgumentNullException.ThrowIfNull(obj);
		ArgumentNullException.ThrowIfNull(writer);

		var options = GetOptions(typeRegistry);
		// The writer flushes into the caller's buffer when it is disposed at the end of the
		// method.
		using var jsonWriter = new Utf8JsonWriter(writer);
		JsonSerializer.Serialize(jsonWriter, obj, obj.GetType(), options);
	}

	/// <inheritdoc/>
	public int SerializeToUtf8(object obj, Span<byte> destination, IEventTypeRegistry? typeRegistry = null)
	{
		ArgumentNullException.ThrowIfNull(obj);

		// This is inefficient but works for arbitrary sizes
		var options = GetOptions(typeRegistry);
		// The buffer starts at the destination's size and grows as needed, so serialization always
		// completes and the size check comes afterwards. An empty destination makes this
		// constructor throw before anything is serialized.
		var buffer = new ArrayBufferWriter<byte>(destination.Length);

		using var writer = new Utf8JsonWriter(buffer);
		JsonSerializer.Serialize(writer, obj, obj.GetType(), options);
		// The writer holds output internally until flushed, so WrittenCount would be too low
		// without this call.
		writer.Flush();

		var written = buffer.WrittenCount;
		// For example, 50 bytes of JSON and a 32-byte destination throw here, and nothing is
		// copied into the destination.
		if (written > destination.Length)
		{
			throw new ArgumentException($"Buffer too small. Need {written} bytes, got {destination.Length}");
		}

		buffer.WrittenSpan.CopyTo(destination);
		return written;
	}

	/// <inheritdoc/>
	public int EstimateSerializationSize(object obj)
	{
		// Use 2x as a safe multiplier since this is an estimate
		var json = JsonSerializer.Serialize(obj, obj.GetType(), _defaultOptions);
		// Doubles the UTF-16 character count and ignores any registry, so no "$type" property is
		// counted. For example, a 40-character JSON string gives 80.
		return json.Length * 2;
	}

	/// <inheritdoc/>
	public T? Deserialize<T>(string data, IEventTypeRegistry? typeRegistry = null)
	{
		var options = GetOptions(typeRegistry);
		return JsonSerializer.Deserialize<T>(data, options);
	}

	/// <inheritdoc/>
	public object? Deserialize(string data, Type targetType, IEventTypeRegistry? typeRegistry = null)
	{
		var options = GetOptions(typeRegistry);
		return JsonSerializer.Deserialize(data, targetType, options);
	}

	/// <inheritdoc/>
	public T? DeserializeFromBytes<T>(byte[] data, IEventTypeRegistry? typeRegistry = null)
	{
		return DeserializeFromUtf8<T>(data.AsSpan(), typeRegistry);
	}

	/// <inheritdoc/>
	public object? DeserializeFromBytes(byte[] data, Type targetType, IEventTypeRegistry? typeRegistry = null)
	{
		return DeserializeFromUtf8(data.AsSpan(), targetType, typeRegistry);
	}

	/// <inheritdoc/>
	public T? DeserializeFromUtf8<T>(ReadOnlySpan<byte> utf8Json, IEventTypeRegistry? typeRegistry = null)
	{
		var options = GetOptions(typeRegistry);
		return JsonSerializer.Deserialize<T>(utf8Json, options);
	}

	/// <inheritdoc/>
	public object? DeserializeFromUtf8(ReadOnlySpan<byte> utf8Json, Type targetType, IEventTypeRegistry? typeRegistry = null)
	{
		var options = GetOptions(typeRegistry);
		return JsonSerializer.Deserialize(utf8Json, targetType, options);
	}

	/// <inheritdoc/>
	public T? DeserializeFromUtf8Memory<T>(ReadOnlyMemory<byte> utf8Json, IEventTypeRegistry? typeRegistry = null)
	{
		return DeserializeFromUtf8<T>(utf8Json.Span, typeRegistry);
	}

	private JsonSerializerOptions GetOptions(IEventTypeRegistry? typeRegistry)
	{
		// No converter for IDomainEvent is installed on these options.
		if (typeRegistry == null)
		{
			return _defaultOptions;
		}

		return CreateOptionsWithRegistry(typeRegistry);
	}

	private static JsonSerializerOptions CreateDefaultOptions()
	{
		return new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			WriteIndented = false, // Compact for storage efficiency
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			Converters =
			{
				new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true)
			}
		};
	}

	private static JsonSerializerOptions CreateOptionsWithRegistry(IEventTypeRegistry typeRegistry)
	{
		// Use cached options per registry instance.
		// Options are immutable so they can be shared safely.
		return s_registryOptionsCache.GetOrAdd(typeRegistry, registry =>
		{
			// Starts from fresh defaults instead of _defaultOptions, because options that have
			// already been used are locked and cannot take another converter.
			var options = CreateDefaultOptions();
			// Add the polymorphic converter
			options.Converters.Add(new PolymorphicEventConverter(registry));
			return options;
		});
	}
}

/// <summary>
/// Custom JSON converter for polymorphic event serialization.
/// Handles discriminator-based type resolution.
/// </summary>
internal sealed class PolymorphicEventConverter : JsonConverter<IDomainEvent>
{
	/// <summary>
	/// Written first on output and required on input.
	/// </summary>
	private const string DiscriminatorFieldName = "$type";
	private readonly IEventTypeRegistry _typeRegistry;

	public PolymorphicEventConverter(IEventTypeRegistry typeRegistry)
	{
		_typeRegistry = typeRegistry;
	}

	public override IDomainEvent? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		// Buffers the whole value so the discriminator can be found wherever it appears, even
		// after the other properties.
		using var doc = JsonDocument.ParseValue(ref reader);
		var root = doc.RootElement;

		// Read discriminator
		if (!root.TryGetProperty(DiscriminatorFieldName, out var discriminatorElement))
		{
			throw new JsonException($"Missing discriminator field '{DiscriminatorFieldName}'");
		}

		// A JSON null yields null here and is rejected by the empty check below.
		var discriminator = discriminatorElement.GetString();
		if (string.IsNullOrEmpty(discriminator))
		{
			throw new JsonException("Empty discriminator value");
		}

		// Resolve type
		var eventType = _typeRegistry.GetEventType(discriminator);
		if (eventType == null)
		{
			throw new JsonException($"Unknown discriminator value '{discriminator}'");
		}

		// Deserialize to concrete type
		var json = root.GetRawText();
		// The converter is chosen only for IDomainEvent itself, so deserializing as the concrete
		// type does not recurse into Read. The "$type" property has no matching member on that
		// type and is skipped under default settings.
		return JsonSerializer.Deserialize(json, eventType, options) as IDomainEvent;
	}

	public override void Write(Utf8JsonWriter writer, IDomainEvent value, JsonSerializerOptions options)
	{
		var runtimeType = value.GetType();
		// While the registry is not sealed, an unknown runtime type is registered here under its
		// class name. Once it is sealed, an unknown type throws.
		var discriminator = _typeRegistry.GetDiscriminator(runtimeType);

		// The value is serialized as its concrete type into a document first, so the discriminator
		// can be written ahead of the copied properties without recursing into this converter.
		using var jsonDoc = JsonSerializer.SerializeToDocument(value, runtimeType, options);
		writer.WriteStartObject();
		writer.WriteString(DiscriminatorFieldName, discriminator);
		foreach (var prop in jsonDoc.RootElement.EnumerateObject())
		{
			prop.WriteTo(writer);
		}

		writer.WriteEndObject();
	}
}
