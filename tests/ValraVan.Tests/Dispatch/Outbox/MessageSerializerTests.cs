/*
 * Covers the JSON serializer together with the registry that maps each message type to a
 * discriminator string. Bytes are written with camel-case names, and a discriminator resolves back
 * to a type for deserializing. Unknown names and clashing registrations are also handled.
 */
using System.Text;
using System.Text.Json;
using Dispatch.IO;

namespace ValraVan.Tests.Dispatch.Outbox;

public class MessageSerializerTests
{
    [Fact]
    public void A_message_round_trips_through_its_discriminator()
    {
        var registry = new MessageTypeRegistry().Register<Shipped>("shipped");
        var serializer = new JsonMessageSerializer();

        var bytes = serializer.Serialize(new Shipped("A-1", 3));
        // Properties Order and Qty are written as order and qty.
        Assert.Equal("""{"order":"A-1","qty":3}""", Encoding.UTF8.GetString(bytes));

        var type = registry.Resolve(registry.GetDiscriminator<Shipped>());
        Assert.Equal(new Shipped("A-1", 3), serializer.Deserialize(bytes, type!));
        // An unregistered discriminator yields null rather than an exception.
        Assert.Null(registry.Resolve("unknown"));
    }

    /// <summary>
    /// A JSON null parses to no object and surfaces as InvalidOperationException. A truncated
    /// document fails in the JSON reader itself.
    /// </summary>
    [Theory]
    [InlineData("null", typeof(InvalidOperationException))]
    [InlineData("{\"order\":", typeof(JsonException))]
    public void A_payload_without_a_message_throws_what_the_hub_translates(string json, Type expected)
    {
        var ex = Record.Exception(() => new JsonMessageSerializer().Deserialize(Encoding.UTF8.GetBytes(json), typeof(Shipped)));
        Assert.IsAssignableFrom(expected, ex);
    }

    [Fact]
    public void A_discriminator_names_one_type_and_an_unregistered_type_has_none()
    {
        var registry = new MessageTypeRegistry().Register<Shipped>("shipped");
        // A discriminator already taken cannot name a second type, and an unregistered type has no
        // discriminator.
        Assert.Throws<InvalidOperationException>(() => registry.Register<string>("shipped"));
        Assert.Throws<InvalidOperationException>(() => registry.GetDiscriminator<string>());
    }
}
