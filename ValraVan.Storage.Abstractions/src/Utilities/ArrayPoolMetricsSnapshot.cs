namespace ValraVan.Storage.Abstractions.Utilities;

/// <summary>
/// Snapshot of ArrayPool metrics at a point in time
/// </summary>
public record ArrayPoolMetricsSnapshot
{
    /// <summary>
    /// Total number of rentals
    /// </summary>
    public long TotalRents { get; init; }

    /// <summary>
    /// Total number of returns
    /// </summary>
    public long TotalReturns { get; init; }

    /// <summary>
    /// Number of active rentals
    /// </summary>
    public long ActiveRentals { get; init; }

    /// <summary>
    /// Number of potential memory leaks
    /// </summary>
    public long PotentialLeaks { get; init; }

    /// <summary>
    /// Return rate (returns/rents)
    /// </summary>
    public double ReturnRate { get; init; }
}
