using System.Runtime.ExceptionServices;
using Dispatch.IO;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Routes a message to <b>one</b> consumer and waits for it to <b>acknowledge</b>.
/// </summary>
/// <remarks>
/// <para>
/// A command must not go to every connection of an audience — "grant this horse to this barman"
/// must not be answered by every barman. And "returned" is not the same as "received": sending to a
/// connection that has just closed is a silent drop.
/// </para>
/// <para>
/// This gateway is the pull/ack shape. <c>RouteAsync</c> does not return until the consumer has
/// called back with the delivery id, or the acknowledgement does not arrive within
/// <see cref="AckedSignalRGatewayOptions{TMessage}.AckTimeout"/> — which throws
/// <see cref="DeliveryNotAcknowledgedException"/>.
/// </para>
/// <para>
/// Consumer side:
/// </para>
/// <code>
/// connection.On&lt;string, HorseApplicationMessage&gt;("Apply", async (deliveryId, message) =>
/// {
///     ApplyHorseRace(message);                          // do the work first
///     await connection.SendAsync("Ack", deliveryId);    // then acknowledge
/// });
/// </code>
/// <para>
/// Acknowledge only after the work is done. Acknowledging first and then failing hands the
/// producer a "success" for a lost command — the worst of the three outcomes.
/// </para>
/// </remarks>
public sealed class AckedSignalRGateway<TMessage> : IGateway<TMessage>
    where TMessage : class
{
    private readonly IHubContext<DispatchHub>   _hubContext;
    private readonly AckedSignalRGatewayOptions<TMessage> _options;
    private readonly HubConnectionRegistry      _connections;
    private readonly DeliveryAcknowledgements   _acknowledgements;
    private readonly TimeProvider                _clock;

    public AckedSignalRGateway(
        IHubContext<DispatchHub>           hubContext,
        IOptions<AckedSignalRGatewayOptions<TMessage>> options,
        HubConnectionRegistry              connections,
        DeliveryAcknowledgements           acknowledgements,
        TimeProvider?                      clock = null)
    {
        ArgumentNullException.ThrowIfNull(hubContext);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(acknowledgements);

        _hubContext       = hubContext;
        _options           = options.Value;
        _connections       = connections;
        _acknowledgements = acknowledgements;
        // Injecting a TimeProvider lets tests advance the acknowledgement timeout without waiting
        // in real time.
        _clock              = clock ?? TimeProvider.System;
    }

    public async Task RouteAsync(TMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        // An unset Method falls back to the message type's simple name, so two message types with
        // the same name in different namespaces invoke the same client method.
        var method = _options.Method ?? typeof(TMessage).Name;
        var user   = _options.UserId?.Invoke(message)
            ?? throw new InvalidOperationException(
                $"AckedSignalRGatewayOptions<{typeof(TMessage).Name}>.{nameof(AckedSignalRGatewayOptions<>.UserId)} is not configured. An acked delivery goes to one consumer, so it must know whose.");

        // PickOne reads only this instance's registry; a user connected solely to another instance
        // fails here even though they are online.
        var connectionId = _connections.PickOne(user)
            ?? throw new DeliveryNotAcknowledgedException(
                $"No consumer for '{user}' is connected to this instance.");

        // The id is a fresh 32-character hex Guid, so a late acknowledgement for an earlier
        // delivery can never complete this one.
        var deliveryId = Guid.NewGuid().ToString("N");

        // Register before sending: the consumer may acknowledge before SendAsync returns.
        var acknowledged = _acknowledgements.Expect(deliveryId, connectionId);
        try
        {
            // The consumer receives two arguments, the delivery id and the message, and must echo
            // the id back through the hub's Ack method.
            await _hubContext.Clients.Client(connectionId)
                .SendAsync(method, deliveryId, message, ct)
                .ConfigureAwait(false);

            // WaitAsync throws TimeoutException when AckTimeout elapses and
            // OperationCanceledException when ct fires; only the timeout is translated below,
            // cancellation propagates as is.
            await acknowledged.WaitAsync(_options.AckTimeout, _clock, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A failure set by FailConnection on disconnect surfaces from the await as the
            // DeliveryNotAcknowledgedException it was given and bypasses this translation.
            throw new DeliveryNotAcknowledgedException(
                $"Consumer {connectionId} did not acknowledge within {_options.AckTimeout}.");
        }
        finally
        {
            // Runs on every path, including success where Acknowledge has already removed the
            // entry, so a timed-out or cancelled delivery never stays in the dictionary.
            _acknowledgements.Forget(deliveryId);
        }
    }
}

/// <summary>
/// Configuration for <see cref="AckedSignalRGateway{TMessage}"/>.
/// </summary>
public sealed class AckedSignalRGatewayOptions<TMessage>
    where TMessage : class
{
    /// <summary>
    /// The hub method to invoke on the consumer. Default: the message type's name — which also sets
    /// the consumer's <c>connection.On&lt;string, HorseApplicationMessage&gt;("HorseApplicationMessage", …)</c>.
    /// </summary>
    public string? Method { get; set; }

    /// <summary>
    /// Extracts the target consumer's user id from the message — "the barman this command is for".
    /// Required: an acked delivery has an audience of one, and that one must be identified.
    /// </summary>
    public Func<TMessage, string>? UserId { get; set; }

    /// <summary>
    /// How long to wait for the consumer to acknowledge. Thirty seconds, deliberately: a command that
    /// takes longer than that is a batch job, and the answer to a batch job should come over a queue,
    /// not over a socket the producer is still holding open.
    /// </summary>
    public TimeSpan AckTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
