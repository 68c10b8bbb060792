namespace Dispatch.IO.Saga;

/// <summary>Settings of the saga timeout scheduler and the tombstone retention.</summary>
public sealed class SagaSchedulerOptions
{
    /// <summary>How often due timeouts are claimed.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Most timeouts claimed per poll.</summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>How long a completed instance's tombstone lasts; <c>null</c> uses the store's default (1 hour).</summary>
    public TimeSpan? TombstoneRetention { get; set; }

    /// <summary>Throws when a setting is out of range.</summary>
    public void Validate()
    {
        if (PollInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(PollInterval), PollInterval, "PollInterval must be positive.");
        if (BatchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(BatchSize), BatchSize, "BatchSize must be positive.");
        if (TombstoneRetention is { } retention && retention <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(TombstoneRetention), retention, "TombstoneRetention must be positive.");
    }
}
