/*
 * Tests the server-sent-events layer entirely in memory. SseClientWriter frames one named event
 * onto a stream. SseConnectionManager holds connections by id and tracks which groups each one has
 * joined. SseGateway serializes a message and sends it either to every connection or to the user
 * or group chosen by its option delegates. Each test uses MemoryStreams as connection bodies and
 * checks their text or their length.
 */
using System.Text;
using Dispatch.IO;
using Dispatch.IO.SSE;
using Microsoft.Extensions.Options;

namespace ValraVan.Tests.Dispatch.Transport;

public class SseTransportTests
{
    public sealed record Pushed(string UserId, string TenantId, string Title);

    /// <summary>
    /// ToArray copies the whole buffer whatever the stream's Position is, so the text is read
    /// without rewinding.
    /// </summary>
    private static string Text(MemoryStream s) => Encoding.UTF8.GetString(s.ToArray());

    /// <summary>
    /// Each payload line becomes its own "data:" field, and the frame ends with a blank line. A
    /// line can end in \n, \r\n or a lone \r. A trailing line break adds a final empty data field,
    /// and an empty payload still yields one empty data line.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1}", "event: E\ndata: {\"a\":1}\n\n")]
    [InlineData("one\ntwo", "event: E\ndata: one\ndata: two\n\n")]
    [InlineData("one\r\ntwo", "event: E\ndata: one\ndata: two\n\n")]
    [InlineData("one\rtwo\n", "event: E\ndata: one\ndata: two\ndata: \n\n")]
    [InlineData("", "event: E\ndata: \n\n")]
    public async Task Writer_frames_each_payload_line_as_a_data_field(string payload, string expected)
    {
        var body = new MemoryStream();
        await new SseClientWriter(body).WriteEventAsync("E", Encoding.UTF8.GetBytes(payload), default);
        Assert.Equal(expected, Text(body));
    }

    [Fact]
    public async Task Unaddressed_gateway_sends_camel_case_json_named_after_the_type_to_every_connection()
    {
        var manager = new SseConnectionManager();
        var (a, b) = (new MemoryStream(), new MemoryStream());
        manager.AddConnection("a", new SseClientWriter(a, "u1"));
        manager.AddConnection("b", new SseClientWriter(b));
        // The default options set no UserId or Group selector, so the message goes to both
        // connections even though only "a" carries a user id. The event name is the type name and
        // the JSON uses camel case.
        var gateway = new SseGateway<Pushed>(manager, new JsonMessageSerializer(), Options.Create(new SseGatewayOptions<Pushed>()));

        await gateway.RouteAsync(new Pushed("u1", "t1", "Hi"), default);

        const string frame = "event: Pushed\ndata: {\"userId\":\"u1\",\"tenantId\":\"t1\",\"title\":\"Hi\"}\n\n";
        Assert.Equal(frame, Text(a));
        Assert.Equal(frame, Text(b));
    }

    /// <summary>
    /// Trace: "u1" gives a user id and no group, so only user1 gets the event. "__tenant__" gives
    /// no user and the group "tenant:t1", which only the tenant connection joined. "__nobody__"
    /// gives "empty:t1", a group with no members, so "" matches no stream.
    /// </summary>
    [Theory]
    [InlineData("u1", "user1")]
    [InlineData("__tenant__", "tenant")]
    [InlineData("__nobody__", "")]
    public async Task Addressed_gateway_reaches_only_the_user_or_group_of_the_message(string userId, string reached)
    {
        var manager = new SseConnectionManager();
        var streams = new Dictionary<string, MemoryStream>
        {
            ["user1"] = new(), ["user2"] = new(), ["tenant"] = new(),
        };
        manager.AddConnection("user1", new SseClientWriter(streams["user1"], "u1"));
        manager.AddConnection("user2", new SseClientWriter(streams["user2"], "u2"));
        manager.AddConnection("tenant", new SseClientWriter(streams["tenant"], "u3"));
        manager.JoinGroup("tenant", "tenant:t1");
        var options = new SseGatewayOptions<Pushed>
        {
            UserId = e => e.UserId.StartsWith("__", StringComparison.Ordinal) ? null : e.UserId,
            Group = e => e.UserId switch { "__tenant__" => "tenant:" + e.TenantId, "__nobody__" => "empty:" + e.TenantId, _ => null },
        };
        var gateway = new SseGateway<Pushed>(manager, new JsonMessageSerializer(), Options.Create(options));

        await gateway.RouteAsync(new Pushed(userId, "t1", "Hi"), default);

        foreach (var (name, stream) in streams)
        {
            // A stream that was written to has nonzero length, so exactly the expected stream may
            // be non-empty.
            Assert.Equal(name == reached, stream.Length > 0);
        }
    }

    [Fact]
    public async Task Removed_connection_leaves_its_groups_and_gets_no_more_events()
    {
        var manager = new SseConnectionManager();
        var (a, b) = (new MemoryStream(), new MemoryStream());
        manager.AddConnection("a", new SseClientWriter(a));
        manager.AddConnection("b", new SseClientWriter(b));
        manager.JoinGroup("a", "g1");
        manager.JoinGroup("a", "g2");
        manager.JoinGroup("b", "g2");
        // b leaves g2 before a is removed. Once a's connection is gone, g1 and g2 have no members,
        // so no active group is left.
        manager.LeaveGroup("b", "g2");

        manager.RemoveConnection("a");
        // The broadcast through All runs after the removal, so it reaches only b.
        await manager.All.SendAsync("E", "x"u8.ToArray(), default);

        Assert.False(manager.HasGroupConnections("g1"));
        Assert.Empty(manager.GetActiveGroups());
        Assert.Equal(0, a.Length);
        Assert.True(b.Length > 0);
    }
}
