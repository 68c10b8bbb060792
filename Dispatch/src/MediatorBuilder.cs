namespace Dispatch;

/// <summary>
/// Fluent builder for configuring message pipelines and fire-and-forget settings.
/// Call <c>.For&lt;T&gt;()</c> to configure a specific message type.
/// </summary>
public sealed class MediatorBuilder
{
    /// <summary>Configures pipeline for a specific message type.</summary>
    public MessageTypeBuilder For<TMessage>() where TMessage : class => new();

    /// <summary>Configures pipeline for all commands (messages with CommandMessageAttribute).</summary>
    public MessageTypeBuilder ForCommands() => new();

    /// <summary>Configures pipeline for all queries (messages with QueryAttribute).</summary>
    public MessageTypeBuilder ForQueries() => new();

    /// <summary>Configures pipeline for all events (messages with EventAttribute).</summary>
    public MessageTypeBuilder ForEvents() => new();

    /// <summary>Configures pipeline for all messages.</summary>
    public MessageTypeBuilder ForAll() => new();

    /// <summary>Configures pipeline for all messages implementing a specific interface.</summary>
    public MessageTypeBuilder ForAll<TInterface>() => new();
}
