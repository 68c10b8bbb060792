namespace Dispatch.IO.SSE;

/// <summary>
/// Addressing of <see cref="SseGateway{TMessage}"/> for one message type. With neither
/// <see cref="UserId"/> nor <see cref="Group"/> set, every connection receives the message.
/// </summary>
public sealed class SseGatewayOptions<TMessage>
    where TMessage : class
{
    /// <summary>The SSE event name. Default: the message type's name.</summary>
    public string? Method { get; set; }

    /// <summary>The user whose connections receive the message; <c>null</c> addresses no user.</summary>
    public Func<TMessage, string?>? UserId { get; set; }

    /// <summary>The group whose connections receive the message; <c>null</c> addresses no group.</summary>
    public Func<TMessage, string?>? Group { get; set; }
}
