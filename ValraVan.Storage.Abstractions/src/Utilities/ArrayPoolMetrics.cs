namespace ValraVan.Storage.Abstractions.Utilities;

using System.Threading;

/// <summary>
/// Metrics for ArrayPool usage to detect potential leaks.
/// </summary>
public static class ArrayPoolMetrics
{
    /// <summary>
    /// All four counters change only through Interlocked so rents and returns on many threads are
    /// never lost.
    /// </summary>
    private static long _totalRents;
    private static long _totalReturns;
    private static long _activeRentals;
    private static long _potentialLeaks;

    /// <summary>Total number of ArrayPool rents since process start.</summary>
    public static long TotalRents => Interlocked.Read(ref _totalRents);

    /// <summary>Total number of ArrayPool returns since process start.</summary>
    public static long TotalReturns => Interlocked.Read(ref _totalReturns);

    /// <summary>Current number of active (not returned) rentals. High values indicate potential leak.</summary>
    public static long ActiveRentals => Interlocked.Read(ref _activeRentals);

    /// <summary>Count of heuristic-detected potential leaks (when ActiveRentals exceeds threshold).</summary>
    public static long PotentialLeaks => Interlocked.Read(ref _potentialLeaks);

    /// <summary>
    /// Checks if there's a potential memory leak based on unreturned rentals.
    /// Threshold: more than 100 active rentals is suspicious.
    /// </summary>
    public static bool HasPotentialLeak
    {
        get
        {
            const long threshold = 100;
            // Above 100, e.g. 101 active rentals, every read of this property adds one to
            // PotentialLeaks, so the count grows with how often it is polled.
            if (ActiveRentals > threshold)
            {
                Interlocked.Increment(ref _potentialLeaks);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Return rate as a percentage (0 to 100).
    /// Indicates how many rented arrays are being returned.
    /// </summary>
    public static double ReturnRate
    {
        get
        {
            var rents = TotalRents;
            // With no rents the rate is reported as 100. Reset between a rent and its return can
            // make returns exceed rents, e.g. 3 returns over 2 rents gives 150.
            return rents == 0 ? 100.0 : (double)TotalReturns / rents * 100.0;
        }
    }

    /// <summary>Records a new rental.</summary>
    internal static void RecordRent()
    {
        Interlocked.Increment(ref _totalRents);
        // Active rentals rise here and fall in RecordReturn; a double dispose can push the count
        // below zero.
        Interlocked.Increment(ref _activeRentals);
    }

    /// <summary>Records a rental return.</summary>
    internal static void RecordReturn()
    {
        Interlocked.Increment(ref _totalReturns);
        Interlocked.Decrement(ref _activeRentals);
    }

    /// <summary>
    /// Resets all metrics. Use for testing or diagnostics.
    /// </summary>
    public static void Reset()
    {
        // Each counter is cleared separately, so a reader running at the same time may see some
        // values reset and others not.
        Interlocked.Exchange(ref _totalRents, 0);
        Interlocked.Exchange(ref _totalReturns, 0);
        Interlocked.Exchange(ref _activeRentals, 0);
        Interlocked.Exchange(ref _potentialLeaks, 0);
    }

    /// <summary>
    /// Returns a snapshot of current metrics.
    /// </summary>
    public static ArrayPoolMetricsSnapshot GetSnapshot()
    {
        // Each value is read on its own, so under concurrent use the snapshot may not be
        // consistent, e.g. ReturnRate computed from later counts than TotalRents.
        return new ArrayPoolMetricsSnapshot
        {
            TotalRents = TotalRents,
            TotalReturns = TotalReturns,
            ActiveRentals = ActiveRentals,
            PotentialLeaks = PotentialLeaks,
            ReturnRate = ReturnRate
        };
    }
}
