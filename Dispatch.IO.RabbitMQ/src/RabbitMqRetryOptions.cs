namespace Dispatch.IO.RabbitMQ;

/// <summary>
/// Retry configuration for the RabbitMQ consumer.
/// </summary>
public sealed class RabbitMqRetryOptions
{
    /// <summary>
    /// Gets or sets the retry delay policy.
    /// </summary>
    public RabbitMqRetryPolicy Policy { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of retry attempts before a message is dropped.
    /// </summary>
    public int MaxRetryCount { get; set; } = 5;

    /// <summary>
    /// Gets or sets the delay (milliseconds) before the first retry attempt.
    /// </summary>
    public int InitialDelayMs { get; set; } = 5000;

    /// <summary>
    /// Gets or sets the multiplier applied to the delay between attempts for backoff policies.
    /// Must be &gt;= 1.0 (a value below 1.0 would shrink the delay each attempt, defeating the backoff).
    /// </summary>
    public double BackoffMultiplier { get; set; } = 2.0;

    /// <summary>
    /// Gets or sets the maximum delay (milliseconds) between retry attempts, capping any backoff growth.
    /// </summary>
    public int MaxDelayMs { get; set; } = 300000;

    /// <summary>
    /// Gets or sets the maximum number of delay levels (distinct retry-delay queues) used by the
    /// exponential-backoff retry topology. Attempt <c>n</c> publishes to delay level
    /// <c>min(n, MaxDelayLevels - 1)</c>, so this caps the number of retry (delay) queues declared
    /// per consumer queue at <c>MaxDelayLevels</c> — independent of how high
    /// <see cref="MaxRetryCount"/> goes. Attempts beyond the cap share
    /// the final queue at a constant <c>InitialDelayMs * BackoffMultiplier^(MaxDelayLevels - 1)</c>
    /// until they exceed <see cref="MaxRetryCount"/> and are dropped.
    /// </summary>
    public int MaxDelayLevels { get; set; } = 6;

    /// <summary>
    /// Gets or sets the maximum time (seconds) the consumer waits for an IMessageHandler.HandleAsync
    /// invocation to complete before treating it as a transient failure and scheduling a retry.
    /// Set to 0 to disable timeout enforcement.
    ///
    /// When the timeout fires, the previous HandleAsync task may still be running on its own thread
    /// and complete with a success or failure after the consumer has already scheduled a retry or
    /// dead-lettered the message; the consumer deliberately does NOT await the abandoned task to
    /// enforce the timeout. This means the handler.HandleAsync invocation can be observed twice
    /// for a single delivery (once for the abandoned task, once for the retry). Handlers that
    /// perform non-idempotent side effects must guard against this by including a deduplication key
    /// in the message body.
    /// </summary>
    public int MessageHandlerTimeoutSeconds { get; set; }

    /// <summary>
    /// Validates the retry options, throwing for values that would break the retry topology
    /// (e.g. a sub-1.0 backoff multiplier or a non-positive retry queue TTL).
    /// </summary>
    public void Validate()
    {
        // Checked first; an equal multiplier of exactly 1.0 is allowed and yields a constant
        // delay, e.g. 5000 ms at every level.
        if (BackoffMultiplier < 1.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(BackoffMultiplier),
                BackoffMultiplier,
                "BackoffMultiplier must be >= 1.0 (a value below 1.0 would shrink the retry delay each attempt).");
        }

        // The initial delay becomes the first retry queue's TTL, so zero would expire messages
        // immediately instead of delaying them.
        if (InitialDelayMs < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(InitialDelayMs),
                InitialDelayMs,
                "InitialDelayMs must be >= 1 (a retry queue TTL of 0 discards messages).");
        }

        // Only positivity is checked; a cap below InitialDelayMs is accepted here, so every delay
        // is then limited by the cap.
        if (MaxDelayMs < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxDelayMs), MaxDelayMs, "MaxDelayMs must be >= 1.");
        }

        // At least one level is needed because attempts map to level min(n, MaxDelayLevels - 1);
        // with 6 levels attempt 9 uses level 5.
        if (MaxDelayLevels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxDelayLevels), MaxDelayLevels, "MaxDelayLevels must be >= 1.");
        }

        // Zero is valid and means no retries, so a failed message is dropped on its first failure.
        if (MaxRetryCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxRetryCount), MaxRetryCount, "MaxRetryCount must be >= 0.");
        }
    }
}
