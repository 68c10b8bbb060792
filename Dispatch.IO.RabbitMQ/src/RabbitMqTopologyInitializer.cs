/*
 * Declares the command exchange, the event exchange and, when enabled, the dead-letter exchange
 * once at host startup, all on one channel from the connection manager. ExecuteAsync returns after
 * the declarations, so the service then does no further work. Failures other than cancellation are
 * logged as a warning and not rethrown, so a broker outage does not stop the host.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Declares RabbitMQ exchanges on application startup (before any queues bind to them).
/// This ensures exchanges exist before consumers attempt to declare queue bindings.
/// Runs once at application startup and then stops.
/// </summary>
public sealed partial class RabbitMqTopologyInitializer : BackgroundService
{
    private readonly RabbitMqConnectionManager _connectionManager;
    private readonly RabbitMqTransportOptions _options;
    private readonly ILogger<RabbitMqTopologyInitializer> _logger;

    public RabbitMqTopologyInitializer(
        RabbitMqConnectionManager connectionManager,
        IOptions<RabbitMqTransportOptions> options,
        ILogger<RabbitMqTopologyInitializer> logger)
    {
        ArgumentNullException.ThrowIfNull(connectionManager);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);

        _connectionManager = connectionManager;
        // Options are read once here, so changes made after construction are not seen by this
        // service.
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // await using disposes the channel after the declarations, including when one of them
            // throws.
            await using var channel = await _connectionManager.CreateChannelAsync(stoppingToken)
                .ConfigureAwait(false);

            // Declare command exchange (direct exchange for point-to-point commands)
            await channel.ExchangeDeclareAsync(
                exchange: _options.CommandExchange,
                type: global::RabbitMQ.Client.ExchangeType.Direct,
                durable: true,
                autoDelete: false,
                cancellationToken: stoppingToken)
                .ConfigureAwait(false);

            // Declare event exchange (topic exchange for routed events)
            await channel.ExchangeDeclareAsync(
                exchange: _options.EventExchange,
                type: global::RabbitMQ.Client.ExchangeType.Topic,
                durable: true,
                autoDelete: false,
                cancellationToken: stoppingToken)
                .ConfigureAwait(false);

            // Declare dead letter exchange if configured
            if (_options.EnableDeadLetterQueue)
            {
                // Declared only when EnableDeadLetterQueue is true; like the other two it is
                // durable and not auto-deleted, so it survives broker restarts and stays when no
                // queue is bound.
                await channel.ExchangeDeclareAsync(
                    exchange: _options.DeadLetterExchange,
                    type: global::RabbitMQ.Client.ExchangeType.Direct,
                    durable: true,
                    autoDelete: false,
                    cancellationToken: stoppingToken)
                    .ConfigureAwait(false);
            }

            // Reached only after every declaration succeeded; the dead-letter exchange name is not
            // logged.
            LogTopologyInitialized(_logger, _options.CommandExchange, _options.EventExchange);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception is swallowed here; the filter lets OperationCanceledException from
            // stoppingToken escape during shutdown.
            LogTopologyFailed(_logger, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "RabbitMQ topology initialized: {Command}, {Event}")]
    private static partial void LogTopologyInitialized(
        ILogger logger,
        string command,
        string @event);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to initialize RabbitMQ topology — will retry on first use")]
    private static partial void LogTopologyFailed(
        ILogger logger,
        Exception ex);
}
