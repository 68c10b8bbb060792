/*
 * Tests that JsonObjectSerializer writes events typed as IDomainEvent with a $type discriminator
 * taken from an EventTypeRegistry. It also checks that they read back as their concrete types,
 * through both the string and the byte paths. The failure rules are pinned too: unknown or missing
 * discriminators, types absent from a sealed registry, and a discriminator claimed by a second
 * type.
 */
using System.Text.Json;
using ValraVan.SharedKernel;
using ValraVan.Storage.Serialization;

namespace ValraVan.Tests.Storage.Serialization;

public class JsonObjectSerializerTests
{
    public sealed class ItemAdded : DomainEvent
    {
        public string Sku { get; init; } = "";
        public int Quantity { get; init; }
    }

    public sealed class ItemRemoved : DomainEvent
    {
        public string Sku { get; init; } = "";
    }

    public sealed class Unregistered : DomainEvent;

    /// <summary>
    /// ItemAdded gets the explicit discriminator item.added. ItemRemoved is registered without one
    /// and appears in the JSON under its class name, ItemRemoved.
    /// </summary>
    private static EventTypeRegistry Registry()
    {
        var registry = new EventTypeRegistry();
        registry.RegisterEventType<ItemAdded>("item.added");
        registry.RegisterEventType<ItemRemoved>();
        return registry;
    }

    [Fact]
    public void Events_behind_IDomainEvent_round_trip_to_their_types_by_discriminator()
    {
        var serializer = new JsonObjectSerializer();
        var registry = Registry();
        var events = new List<IDomainEvent> { new ItemAdded { Sku = "A1", Quantity = 3 }, new ItemRemoved { Sku = "B2" } };

        var json = serializer.Serialize(events, registry);
        var back = serializer.Deserialize<List<IDomainEvent>>(json, registry)!;

        Assert.Contains("\"$type\":\"item.added\"", json);
        Assert.Contains("\"$type\":\"ItemRemoved\"", json);
        var added = Assert.IsType<ItemAdded>(back[0]);
        // EventId survives the round trip, so the properties of the DomainEvent base class are
        // written as well.
        Assert.Equal(("A1", 3, events[0].EventId), (added.Sku, added.Quantity, added.EventId));
        Assert.Equal("B2", Assert.IsType<ItemRemoved>(back[1]).Sku);

        // Bytes path and the registry's own lookup agree with the string path.
        var single = serializer.SerializeToBytes(new ItemAdded { Sku = "C3" }, registry);
        // GetEventType resolves the discriminator back to ItemAdded, which the byte deserializer
        // takes as its target type.
        var restored = serializer.DeserializeFromBytes(single, registry.GetEventType("item.added")!, registry);
        Assert.Equal("C3", Assert.IsType<ItemAdded>(restored).Sku);
    }

    [Fact]
    public void Unknown_or_missing_discriminators_fail_on_read_and_a_sealed_registry_refuses_new_types()
    {
        var serializer = new JsonObjectSerializer();
        var registry = Registry();

        Assert.Throws<JsonException>(() => serializer.Deserialize<IDomainEvent>("""{"$type":"nope","sku":"x"}""", registry));
        // A payload with no $type at all is rejected with JsonException, just like an unknown one.
        Assert.Throws<JsonException>(() => serializer.Deserialize<IDomainEvent>("""{"sku":"x"}""", registry));

        registry.Seal();
        // Once the registry is sealed, serializing a type it lacks throws
        // InvalidOperationException, and so does registering that type directly.
        Assert.Throws<InvalidOperationException>(() => serializer.Serialize(new List<IDomainEvent> { new Unregistered() }, registry));
        Assert.Throws<InvalidOperationException>(() => registry.RegisterEventType<Unregistered>());
    }

    [Fact]
    public void A_discriminator_cannot_be_taken_by_a_second_type()
    {
        var registry = Registry();
        // Registering the same type again under its own discriminator does not throw; only a
        // different type claiming that name does.
        registry.RegisterEventType<ItemAdded>("item.added");
        Assert.Throws<InvalidOperationException>(() => registry.RegisterEventType<ItemRemoved>("item.added"));
    }
}
