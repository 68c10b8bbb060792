namespace Dispatch.IO.Saga;

/// <summary>Settings of the saga reaper, which purges finished instances and expired tombstones.</summary>
public sealed class SagaReaperOptions
{
    /// <summary>Time between reaper passes.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>How long a completed instance is kept after its last update.</summary>
    public TimeSpan CompletedRetention { get; set; } = TimeSpan.FromDays(7);

    /// <summary>Throws when a setting is out of range.</summary>
    public void Validate()
    {
        if (Interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(Interval), Interval, "Interval must be positive.");
        if (CompletedRetention < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(CompletedRetention), CompletedRetention, "CompletedRetention must not be negative.");
    }
}
