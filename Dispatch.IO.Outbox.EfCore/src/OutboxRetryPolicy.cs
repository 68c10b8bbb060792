using System.Collections.Concurrent;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// How persistently the sender relays a row whose publish attempt did not succeed: after
/// <see cref="MaxRetries"/> total attempts the row is dead-lettered, and the spacing between attempts never
/// exceeds <see cref="MaxBackoff"/>. The default retries five times, at most five minutes apart.
/// </summary>
public sealed record OutboxRetryPolicy
{
    /// <summary>
    /// Equals long.MaxValue minus DateTime.MaxValue.Ticks (3155378975999999999), so even the latest
    /// possible creation time plus an age this large still fits in a 64-bit integer. That is
    /// roughly seven million days.
    /// </summary>
    private const long MaxRepresentableAgeTicks = 6067993060854775808L;

    /// <summary>The policy applied when no other policy is set.</summary>
    public static readonly OutboxRetryPolicy Default = new();

    /// <summary>
    /// Total publish attempts after which a row is considered poison and dead-lettered. Must be positive.
    /// </summary>
    public int MaxRetries { get; init; } = 5;

    /// <summary>
    /// Upper bound on the spacing between a row's retries. Must be at least one second.
    /// </summary>
    public TimeSpan MaxBackoff { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a row may remain unpublished before it is considered poison and dead-lettered, even if
    /// <see cref="MaxRetries"/> has not been exhausted; <c>null</c> (the default) disables this.
    /// </summary>
    /// <remarks>
    /// The claim query adds this value to the entry's creation time in ticks, so it must be positive and small
    /// enough not to overflow a 64-bit integer.
    /// </remarks>
    public TimeSpan? MaxAge { get; init; }

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> when a setting is out of range.</summary>
    public void Validate()
    {
        if (MaxRetries <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxRetries), MaxRetries, "MaxRetries must be positive.");
        }

        // Zero, negative and sub-second spacings all fail here.
        if (MaxBackoff < TimeSpan.FromSeconds(1))
        {
            throw new ArgumentOutOfRangeException(nameof(MaxBackoff), MaxBackoff, "MaxBackoff must be at least one second.");
        }

        // A null age skips both checks below, leaving MaxRetries as the only dead-letter trigger.
        if (MaxAge is { } maxAge)
        {
            if (maxAge <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxAge), maxAge,
                    "MaxAge must be positive. Leave it null for the default behaviour, where MaxRetries alone decides when an entry is dead-lettered.");
            }

            // Only positive ages reach this bound, because the sign test above has already run.
            if (maxAge.Ticks > MaxRepresentableAgeTicks)
            {
                throw new ArgumentOutOfRangeException(nameof(MaxAge), maxAge,
                    $"MaxAge must not exceed {TimeSpan.FromTicks(MaxRepresentableAgeTicks).TotalDays:N0} days: the claim query adds it to the entry's creation time in ticks, and a larger value overflows a 64-bit integer. There is no value meaning 'never dead-letter' — use a finite horizon longer than any outage worth surviving, such as TimeSpan.FromDays(3650).");
            }
        }
    }
}
