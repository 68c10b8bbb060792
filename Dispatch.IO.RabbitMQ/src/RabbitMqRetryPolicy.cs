namespace Dispatch.IO.RabbitMQ;

/// <summary>Retry strategy used when NACKing a message for redelivery.</summary>
public enum RabbitMqRetryPolicy
{
    /// <summary>No retry — nack without requeue, message is dropped (or routed to DLQ).</summary>
    None,
    /// <summary>
    /// Use a TTL-based delay queue (DLX pattern).
    /// </summary>
    DlxTtl,
}
