namespace Dispatch;

/// <summary>
/// Fluent builder for configuring pipeline and fire settings for a specific message type.
/// </summary>
public sealed class MessageTypeBuilder
{
    /// <summary>Adds a behavior to the pipeline (resolved from DI at runtime).</summary>
    public MessageTypeBuilder Pipe<TBehavior>() where TBehavior : class => this;

    /// <summary>Clears the pipeline (opt-out).</summary>
    public MessageTypeBuilder ClearPipeline() => this;

    /// <summary>Prevents fire-and-forget dispatch entirely.</summary>
    public MessageTypeBuilder DisallowFire() => this;

    /// <summary>Allows fire-and-forget dispatch (respects per-message attribute overrides).</summary>
    public MessageTypeBuilder AllowFire() => this;

    /// <summary>Strongly prefers fire-and-forget for this type.</summary>
    public MessageTypeBuilder PreferFire() => this;

    /// <summary>Sets the handler cardinality constraint.</summary>
    public MessageTypeBuilder Cardinality(HandlerCardinality cardinality) => this;

    /// <summary>Sets the handler invocation timeout in milliseconds. Zero means no timeout.</summary>
    public MessageTypeBuilder Timeout(int milliseconds) => this;

    /// <summary>Sets the parallel dispatch threshold. When set, sequential dispatch is used below the threshold.</summary>
    public MessageTypeBuilder ParallelThreshold(int threshold) => this;

    /// <summary>Adds a delivery gateway for the message type; routes run in the order added.</summary>
    public MessageTypeBuilder Route<TGateway>() where TGateway : class => this;

    /// <summary>Sets the bus topic the message type is published on.</summary>
    public MessageTypeBuilder Topic(string topic) => this;
}
