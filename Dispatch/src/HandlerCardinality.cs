namespace Dispatch;

/// <summary>
/// Controls how many handlers may be registered for a single message type.
/// </summary>
public enum HandlerCardinality
{
    /// <summary>Uses the mediator-wide default handling.</summary>
    Default,

    /// <summary>Enforces the handler limit strictly.</summary>
    Strict,

    /// <summary>Uses the first registered handler.</summary>
    TakeFirst,
}
