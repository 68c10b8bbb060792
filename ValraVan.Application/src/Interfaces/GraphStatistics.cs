namespace ValraVan.Application.Interfaces;

/// <summary>
/// Graph intelligence statistics.
/// </summary>
public class GraphStatistics
{
    /// <summary>Total experience nodes</summary>
    public int TotalExperiences { get; init; }

    /// <summary>Total link edges</summary>
    public int TotalLinks { get; init; }

    /// <summary>Hard links count</summary>
    public int HardLinks { get; init; }

    /// <summary>Strong links count</summary>
    public int StrongLinks { get; init; }

    /// <summary>Soft links count</summary>
    public int SoftLinks { get; init; }

    /// <summary>Experiences needing recomputation</summary>
    public int ExperiencesNeedingRecomputation { get; init; }

    /// <summary>Last computation run time</summary>
    public DateTime? LastComputationRun { get; init; }

    /// <summary>Average links per experience</summary>
    public double AverageLinksPerExperience { get; init; }
}
