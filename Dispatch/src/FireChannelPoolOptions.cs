/*
 * Holds sizing settings for the fire channel pool. Validate rejects a channel count below 1 or a
 * batch size outside 1 to 512, and rounds both capacities to powers of two of at least 1024.
 */
namespace Dispatch;

public sealed class FireChannelPoolOptions
{
    public int SpscChannels { get; set; } = 8;

    public int SpscCapacity { get; set; } = 8192;

    public int MpscCapacity { get; set; } = 8192;

    public int MaxBatchSize { get; set; } = 128;

    public FireOverflowStrategy OverflowStrategy { get; set; }

    public void Validate()
    {
        if (SpscChannels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(SpscChannels), SpscChannels, "SPSC channels must be at least 1.");
        }

        // Example: 5000 rounds to 8192; 100 rounds to 128, which Math.Max then raises to 1024.
        SpscCapacity = Math.Max(1024, RoundUpToPowerOf2(SpscCapacity));
        MpscCapacity = Math.Max(1024, RoundUpToPowerOf2(MpscCapacity));

        if (MaxBatchSize < 1 || MaxBatchSize > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxBatchSize), MaxBatchSize, "Max batch size must be between 1 and 512.");
        }
    }

    private static int RoundUpToPowerOf2(int value)
    {
        // Zero or negative input maps to 1, which Validate then raises to 1024.
        if (value <= 0)
        {
            return 1;
        }

        // Inputs above 2^30 round to 2^31, which does not fit in an int, so the checked cast
        // throws OverflowException.
        return checked((int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)value));
    }
}
