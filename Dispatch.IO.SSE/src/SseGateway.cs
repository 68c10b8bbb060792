using Microsoft.Extensions.Options;

namespace Dispatch.IO.SSE;

/// <summary>
/// Pushes each message as one SSE event to the connections its <see cref="SseGatewayOptions{TMessage}"/>
/// address: the message's user and/or group, or every connection when no addressing is configured.
/// </summary>
public sealed class SseGateway<TMessage> : IGateway<TMessage>
    where TMessage : class
{
    private readonly ISseConnectionManager _connections;
    private readonly IMessageSerializer _serializer;
    private readonly SseGatewayOptions<TMessage> _options;

    /// <summary>Initializes a new instance of the <see cref="SseGateway{TMessage}"/> class.</summary>
    public SseGateway(
        ISseConnectionManager connections,
        IMessageSerializer serializer,
        IOptions<SseGatewayOptions<TMessage>> options)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(serializer);
        ArgumentNullException.ThrowIfNull(options);

        _connections = connections;
        _serializer = serializer;
        _options = options.Value;
    }

    /// <inheritdoc />
    public Task RouteAsync(TMessage message, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(message);

        var method = _options.Method ?? typeof(TMessage).Name;
        var payload = _serializer.Serialize(message);

        if (_options.UserId is null && _options.Group is null)
        {
            return _connections.All.SendAsync(method, payload, ct);
        }

        var sends = new List<Task>(2);
        if (_options.UserId?.Invoke(message) is { } user)
        {
            sends.Add(_connections.User(user).SendAsync(method, payload, ct));
        }

        if (_options.Group?.Invoke(message) is { } group && _connections.HasGroupConnections(group))
        {
            sends.Add(_connections.Group(group).SendAsync(method, payload, ct));
        }

        return Task.WhenAll(sends);
    }
}
