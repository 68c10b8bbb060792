using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace Dispatch.IO.SignalR;

/// <summary>
/// SignalR hub that bridges WebSocket clients to the Dispatch mediator.
///
/// Clients send messages by type name (string) and JSON payload.
/// The hub deserializes the message and routes it through the configured mediator.
/// </summary>
public sealed class DispatchHub : Hub
{
    private readonly Dispatch.IMediator         _mediator;
    private readonly IMessageSerializer          _serializer;
    private readonly IMessageTypeRegistry        _typeRegistry;
    private readonly HubConnectionRegistry?      _connections;
    private readonly DeliveryAcknowledgements? _acknowledgements;

    public DispatchHub(
        Dispatch.IMediator mediator,
        IMessageSerializer serializer,
        IMessageTypeRegistry typeRegistry,
        HubConnectionRegistry? connections = null,
        DeliveryAcknowledgements? acknowledgements = null)
    {
        ArgumentNullException.ThrowIfNull(mediator);
        ArgumentNullException.ThrowIfNull(serializer);
        ArgumentNullException.ThrowIfNull(typeRegistry);

        _mediator  = mediator;
        _serializer = serializer;
        _typeRegistry = typeRegistry;
        _connections = connections;
        _acknowledgements = acknowledgements;
    }

    /// <summary>
    /// Dispatch an event/command to the mediator pipeline.
    /// </summary>
    public async Task Dispatch(string messageType, JsonElement payload)
    {
        // The type is resolved before deserializing so an unknown name fails with its own message
        // rather than a serializer error.
        var type = ResolveType(messageType);
        var message = DeserializePayload(payload, type, messageType);
        await HubPublishHelper.PublishAsync(_mediator, type, message, Context.ConnectionAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Send an RPC request and return the serialized response.
    /// </summary>
    public async Task<JsonElement> Request(string messageType, JsonElement payload)
    {
        var type = ResolveType(messageType);

        // The RPC check runs before deserializing, so a non-RPC type is rejected without parsing
        // its payload.
        var responseType = GetRpcResponseType(type)
            ?? throw new HubException(
                $"Message type '{type.Name}' does not implement IRpcMessage<TResponse>. Use the Dispatch method for event/command messages.");

        var message = DeserializePayload(payload, type, messageType);
        var result = await HubPublishHelper.RequestAsync(_mediator, type, responseType, message, Context.ConnectionAborted)
            .ConfigureAwait(false);

        var responseBytes = HubPublishHelper.Serialize(_serializer, result, responseType);
        // Re-parsing the serializer's bytes returns the response as a JsonElement, so the client
        // sees the serializer's output rather than SignalR's own encoding of the object.
        return JsonSerializer.Deserialize<JsonElement>(responseBytes);
    }

    private Type ResolveType(string messageType)
        => _typeRegistry.Resolve(messageType)
           ?? throw new HubException($"Unknown message type: '{messageType}'");

    private object DeserializePayload(
        JsonElement payload,
        Type type,
        string messageType)
    {
        // The payload's raw JSON text is re-encoded to UTF-8 because the serializer takes bytes,
        // not a JsonElement.
        var bytes = Encoding.UTF8.GetBytes(payload.GetRawText());
        try
        {
            return _serializer.Deserialize(bytes, type);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            // The inner exception is not passed on, so serializer details do not reach the client.
            throw new HubException($"Failed to deserialize message of type '{messageType}'.");
        }
    }

    /// <summary>
    /// A consumer acknowledges an <i>acked</i> delivery — see <see cref="AckedSignalRGateway{TMessage}"/>.
    /// </summary>
    public Task Ack(string deliveryId)
    {
        // No registry means this server has no acked deliveries in flight; the call is a no-op
        // rather than an error so a consumer that always acknowledges still works against a
        // producer that was configured without the ack gateway.
        _acknowledgements?.Acknowledge(deliveryId);
        return Task.CompletedTask;
    }

    public override Task OnConnectedAsync()
    {
        // Anonymous connections have no UserIdentifier and are never registered, so they can never
        // be picked for an acked delivery.
        Track((registry, user) => registry.Add(user, Context!.ConnectionId));
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Deregistration comes before failing pending deliveries, so a retry after the failure
        // does not pick this closing connection.
        Track((registry, user) => registry.Remove(user, Context!.ConnectionId));

        // A consumer that disconnected will never acknowledge a delivery it is holding.
        _acknowledgements?.FailConnection(
            Context!.ConnectionId,
            new DeliveryNotAcknowledgedException("The consumer disconnected."));

        return base.OnDisconnectedAsync(exception);
    }

    private void Track(Action<HubConnectionRegistry, string> action)
    {
        var user = Context!.UserIdentifier;
        if (string.IsNullOrEmpty(user) || _connections is null) return;

        action(_connections, user);
    }

    /// <summary>
    /// Walks the type's interfaces looking for IRpcMessage&lt;TResponse&gt;.
    /// Returns the TResponse type if found, null otherwise.
    /// </summary>
    private static Type? GetRpcResponseType(Type messageType)
    {
        foreach (var iface in messageType.GetInterfaces())
        {
            if (iface.IsGenericType
                && iface.GetGenericTypeDefinition() == typeof(IRpcMessage<>))
            {
                // The first matching interface wins; a type implementing IRpcMessage for two
                // response types uses whichever GetInterfaces returns first.
                return iface.GetGenericArguments()[0];
            }
        }

        return null;
    }
}
