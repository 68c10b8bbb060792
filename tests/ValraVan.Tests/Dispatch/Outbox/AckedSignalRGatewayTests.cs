/*
 * Tests AckedSignalRGateway, which sends a message to the SignalR connection of the user chosen by
 * UserId and completes only once the consumer acknowledges the delivery id it was sent. FakeHub
 * stands in for the hub context and reports each send as connection, method and arguments, so a
 * test can acknowledge or fail the delivery from inside the send. HubConnectionRegistry maps users
 * to connections, and DeliveryAcknowledgements tracks the deliveries in flight.
 */
using Dispatch.IO.SignalR;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace ValraVan.Tests.Dispatch.Outbox;

public class AckedSignalRGatewayTests
{
    /// <summary>Hub clients that hand each send to <see cref="OnSend"/> as (connection, method, args).</summary>
    private sealed class FakeHub : IHubContext<DispatchHub>
    {
        private readonly FakeClients _clients = new();
        public Action<string, string, object?[]> OnSend { set => _clients.OnSend = value; }
        public IHubClients Clients => _clients;
        public IGroupManager Groups => throw new NotSupportedException();
    }

    private sealed class FakeClients : IHubClients, ISingleClientProxy
    {
        /// <summary>
        /// Client records the connection id and returns this same proxy, so the next SendCoreAsync
        /// reports that id.
        /// </summary>
        private string _target = "";
        public Action<string, string, object?[]> OnSend { get; set; } = (_, _, _) => { };

        public ISingleClientProxy Client(string connectionId) { _target = connectionId; return this; }
        IClientProxy IHubClients<IClientProxy>.Client(string connectionId) => Client(connectionId);
        public Task SendCoreAsync(string method, object?[] args, CancellationToken ct = default)
        { OnSend(_target, method, args); return Task.CompletedTask; }
        public Task<T> InvokeCoreAsync<T>(string method, object?[] args, CancellationToken ct) => throw new NotSupportedException();
        public IClientProxy All => this;
        public IClientProxy AllExcept(IReadOnlyList<string> excluded) => this;
        public IClientProxy Clients(IReadOnlyList<string> ids) => this;
        public IClientProxy Group(string name) => this;
        public IClientProxy Groups(IReadOnlyList<string> names) => this;
        public IClientProxy GroupExcept(string name, IReadOnlyList<string> excluded) => this;
        public IClientProxy User(string userId) => this;
        public IClientProxy Users(IReadOnlyList<string> ids) => this;
    }

    private static (AckedSignalRGateway<Shipped> Gateway, FakeHub Hub, HubConnectionRegistry Connections, DeliveryAcknowledgements Acks)
        Build(TimeSpan ackTimeout)
    {
        var hub = new FakeHub();
        var connections = new HubConnectionRegistry();
        var acks = new DeliveryAcknowledgements();
        // UserId takes the user from the message's Order value, and AckTimeout bounds how long a
        // route waits for the ack.
        var options = Options.Create(new AckedSignalRGatewayOptions<Shipped> { UserId = m => m.Order, AckTimeout = ackTimeout });
        return (new AckedSignalRGateway<Shipped>(hub, options, connections, acks), hub, connections, acks);
    }

    [Fact]
    public async Task The_consumer_gets_the_delivery_id_and_its_ack_completes_the_route()
    {
        var (gateway, hub, connections, acks) = Build(TimeSpan.FromSeconds(30));
        connections.Add("barman", "conn-1");
        hub.OnSend = (connection, method, args) =>
        {
            // The first argument is the delivery id and the second the message; the method name is
            // "Shipped".
            Assert.Equal(("conn-1", "Shipped", new Shipped("barman", 1)), (connection, method, args[1]));
            // Acknowledging inside the send completes the pending route, which leaves nothing in
            // flight.
            acks.Acknowledge((string)args[0]!);
        };

        await gateway.RouteAsync(new Shipped("barman", 1), default);
        Assert.Equal(0, acks.InFlight);
    }

    [Fact]
    public async Task No_ack_within_the_timeout_or_no_connected_consumer_fails_the_delivery()
    {
        var (gateway, _, connections, acks) = Build(TimeSpan.FromMilliseconds(50));

        // With no connection registered for the user, the route fails with the same exception
        // type.
        await Assert.ThrowsAsync<DeliveryNotAcknowledgedException>(() => gateway.RouteAsync(new Shipped("barman", 1), default));

        connections.Add("barman", "conn-1");
        // A connected but silent consumer lets the 50 ms timeout expire, which gives the "did not
        // acknowledge" message. In both cases the delivery is no longer in flight.
        var ex = await Assert.ThrowsAsync<DeliveryNotAcknowledgedException>(() => gateway.RouteAsync(new Shipped("barman", 1), default));
        Assert.Contains("did not acknowledge", ex.Message);
        Assert.Equal(0, acks.InFlight);
    }

    [Fact]
    public async Task A_consumer_disconnecting_fails_its_pending_delivery_at_once()
    {
        var (gateway, hub, connections, acks) = Build(TimeSpan.FromMinutes(5));
        connections.Add("barman", "conn-1");
        // FailConnection fails the connection's pending delivery with the given exception, which
        // reaches the caller unchanged without waiting for the five-minute timeout.
        hub.OnSend = (connection, _, _) => acks.FailConnection(connection, new DeliveryNotAcknowledgedException("The consumer disconnected."));

        var ex = await Assert.ThrowsAsync<DeliveryNotAcknowledgedException>(() => gateway.RouteAsync(new Shipped("barman", 1), default));
        Assert.Equal("The consumer disconnected.", ex.Message);
    }
}
