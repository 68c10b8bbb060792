namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Settings of the outbox dispatcher: how often it polls, how much it claims, for how long, and
/// the retry policy of each message type.
/// </summary>
public sealed class OutboxDispatcherOptions
{
    private readonly Dictionary<string, OutboxRetryPolicy> _policies = new(StringComparer.Ordinal);

    /// <summary>Time between polls. Default 5 seconds.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Most entries handled per poll. Default 100.</summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>How long a claim holds an entry against other dispatchers. Default 1 minute.</summary>
    public TimeSpan LockDuration { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>How entries are claimed.</summary>
    public OutboxClaimStrategy ClaimStrategy { get; set; } = OutboxClaimStrategy.Auto;

    /// <summary>The policy of message types with none of their own.</summary>
    public OutboxRetryPolicy DefaultRetryPolicy { get; set; } = OutboxRetryPolicy.Default;

    /// <summary>Sets the retry policy of the message type with <paramref name="discriminator"/>.</summary>
    public OutboxDispatcherOptions UseRetryPolicy(string discriminator, OutboxRetryPolicy policy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(discriminator);
        ArgumentNullException.ThrowIfNull(policy);
        _policies[discriminator] = policy;
        return this;
    }

    /// <summary>The retry policy of <paramref name="discriminator"/>, or <see cref="DefaultRetryPolicy"/>.</summary>
    public OutboxRetryPolicy RetryPolicyFor(string discriminator)
        => discriminator is not null && _policies.TryGetValue(discriminator, out var policy) ? policy : DefaultRetryPolicy;

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> when a setting is out of range.</summary>
    public void Validate()
    {
        if (PollInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(PollInterval), PollInterval, "PollInterval must be positive.");
        if (BatchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(BatchSize), BatchSize, "BatchSize must be positive.");
        if (LockDuration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(LockDuration), LockDuration, "LockDuration must be positive.");

        ArgumentNullException.ThrowIfNull(DefaultRetryPolicy);
        DefaultRetryPolicy.Validate();
        foreach (var policy in _policies.Values)
            policy.Validate();
    }
}
