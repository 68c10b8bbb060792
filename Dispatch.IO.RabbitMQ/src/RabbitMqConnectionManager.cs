using Microsoft.Extensions.Options;
using RabbitMQ.Client;

namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Owns the single broker connection of the transport, opened on first use from
/// <see cref="RabbitMqTransportOptions"/> and reopened if it has closed.
/// </summary>
public sealed class RabbitMqConnectionManager : IAsyncDisposable
{
    private readonly ConnectionFactory _factory;
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private IConnection? _connection;
    private int _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="RabbitMqConnectionManager"/> class.
    /// </summary>
    public RabbitMqConnectionManager(IOptions<RabbitMqTransportOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var o = options.Value;
        _factory = new ConnectionFactory
        {
            HostName = o.HostName,
            Port = o.Port,
            UserName = o.UserName,
            Password = o.Password,
            VirtualHost = o.VirtualHost,
            AutomaticRecoveryEnabled = true,
        };
    }

    /// <summary>Whether a connection has been opened and is still open.</summary>
    public bool IsConnected => Volatile.Read(ref _connection) is { IsOpen: true };

    /// <summary>Returns the open connection, opening one if there is none.</summary>
    public async Task<IConnection> GetConnectionAsync(CancellationToken ct = default)
    {
        if (Volatile.Read(ref _connection) is { IsOpen: true } open)
        {
            return open;
        }

        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_connection is { IsOpen: true } current)
            {
                return current;
            }

            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            if (_connection is not null)
            {
                await _connection.DisposeAsync().ConfigureAwait(false);
            }

            var connection = await _factory.CreateConnectionAsync(ct).ConfigureAwait(false);
            Volatile.Write(ref _connection, connection);
            return connection;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    /// <summary>Opens a new channel on the shared connection; the caller disposes it.</summary>
    public async Task<IChannel> CreateChannelAsync(CancellationToken ct = default)
    {
        var connection = await GetConnectionAsync(ct).ConfigureAwait(false);
        return await connection.CreateChannelAsync(cancellationToken: ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _connectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Interlocked.Exchange(ref _connection, null) is { } connection)
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _connectLock.Release();
        }
    }
}
