namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Status of storage provider connection.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>
    /// Connection status unknown or not checked.
    /// </summary>
    Unknown,

    /// <summary>
    /// Connection is healthy and operational.
    /// </summary>
    Healthy,

    /// <summary>
    /// Connection is available but degraded.
    /// </summary>
    Degraded,

    /// <summary>
    /// Connection is unhealthy and not operational.
    /// </summary>
    Unhealthy,

    /// <summary>
    /// Connection to storage provider is disconnected.
    /// </summary>
    Disconnected,

    /// <summary>Same as <see cref="Healthy"/>.</summary>
    Connected = Healthy,

    /// <summary>Same as <see cref="Unhealthy"/>.</summary>
    Error = Unhealthy
}

/// <summary>
/// Strategy for calculating delay between retry attempts.
/// </summary>
public enum BackoffStrategy
{
    /// <summary>
    /// Constant delay between retries.
    /// </summary>
    Constant,

    /// <summary>
    /// Linear increase in delay between retries.
    /// </summary>
    Linear,

    /// <summary>
    /// Exponential increase in delay between retries (with optional cap).
    /// </summary>
    Exponential,

    /// <summary>
    /// Exponential increase with random jitter to prevent thundering herd.
    /// </summary>
    ExponentialWithJitter
}

/// <summary>
/// Reason why a message was moved to the dead letter queue.
/// </summary>
public enum DeadLetterReason
{
    /// <summary>
    /// The maximum number of retries was exceeded.
    /// </summary>
    MaxRetriesExceeded,

    /// <summary>
    /// The message could never be processed successfully.
    /// </summary>
    PoisonMessage,

    /// <summary>
    /// The message payload could not be deserialized.
    /// </summary>
    DeserializationError,

    /// <summary>
    /// No handler was found for the message.
    /// </summary>
    HandlerNotFound,

    /// <summary>
    /// The message failed validation.
    /// </summary>
    ValidationError,

    /// <summary>
    /// Processing of the message timed out.
    /// </summary>
    Timeout,

    /// <summary>
    /// The message was dead-lettered manually.
    /// </summary>
    Manual
}

/// <summary>
/// Resolution state of a dead-lettered message.
/// </summary>
public enum DeadLetterResolution
{
    /// <summary>
    /// The message has not been resolved yet.
    /// </summary>
    Pending,

    /// <summary>
    /// The message was retried.
    /// </summary>
    Retried,

    /// <summary>
    /// The message was resolved.
    /// </summary>
    Resolved,

    /// <summary>
    /// The message was discarded.
    /// </summary>
    Discarded
}

/// <summary>
/// Origin of a dead-lettered message.
/// </summary>
public enum DeadLetterSource
{
    /// <summary>
    /// The message came from the inbox.
    /// </summary>
    Inbox,

    /// <summary>
    /// The message came from the outbox.
    /// </summary>
    Outbox
}
