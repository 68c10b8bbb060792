/*
 * Checks how the RabbitMQ connection manager and the Redis backplane behave when their server
 * cannot be reached or has no connection string. ClosedPort gives a loopback port with nothing
 * listening on it, so connection attempts are refused instead of reaching a real server.
 */
using System.Net;
using System.Net.Sockets;
using Dispatch.IO.Backplane.Redis;
using Dispatch.IO.RabbitMQ;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RabbitMQ.Client.Exceptions;

namespace ValraVan.Tests.Dispatch.Transport;

public class TransportConnectionTests
{
    /// <summary>A loopback port that nothing listens on.</summary>
    private static int ClosedPort()
    {
        // Binding port 0 makes the OS pick a free port. The listener is stopped before the port is
        // returned, so nothing is left listening there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Unreachable_broker_fails_the_channel_and_reports_unhealthy()
    {
        await using var manager = new RabbitMqConnectionManager(Options.Create(
            new RabbitMqTransportOptions { HostName = "127.0.0.1", Port = ClosedPort() }));

        // After the failed channel attempt, the manager must report that it is not connected and
        // the health check must report Unhealthy.
        await Assert.ThrowsAsync<BrokerUnreachableException>(() => manager.CreateChannelAsync());
        var health = await new RabbitMqHealthCheck(manager).CheckHealthAsync(new HealthCheckContext());

        Assert.False(manager.IsConnected);
        Assert.Equal(HealthStatus.Unhealthy, health.Status);
    }

    /// <summary>
    /// Empty and whitespace-only connection strings must fail in the constructor, not at first use.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("  ")]
    public void Backplane_without_a_connection_string_fails_when_built(string connectionString) =>
        Assert.Throws<ArgumentException>(() => new RedisBackplane(
            Options.Create(new RedisBackplaneOptions { ConnectionString = connectionString }),
            NullLogger<RedisBackplane>.Instance));

    [Fact]
    public async Task Backplane_probe_of_an_unreachable_server_answers_false()
    {
        // connectTimeout=300 in the connection string keeps the failed attempt short. ProbeAsync
        // is expected to answer false rather than throw.
        await using var backplane = new RedisBackplane(
            Options.Create(new RedisBackplaneOptions { ConnectionString = $"127.0.0.1:{ClosedPort()},connectTimeout=300" }),
            NullLogger<RedisBackplane>.Instance);

        Assert.False(await backplane.ProbeAsync(default));
    }
}
