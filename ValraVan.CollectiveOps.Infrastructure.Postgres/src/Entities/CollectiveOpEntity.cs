/*
 * Holds two mutable classes that store a collective operation and its member outcomes: the
 * operation carries counters, flags and optional timestamps plus a list of members, and each
 * member points back to its operation by an OpId string and an Op reference.
 */
namespace ValraVan.CollectiveOps.Infrastructure.Postgres.Entities;

/// <summary>Persisted projection of a collective operation.</summary>
public sealed class CollectiveOpProjectionEntity
{
    public string TenantId { get; set; } = null!;
    public string OpId { get; set; } = null!;
    public string ActionRef { get; set; } = null!;
    /// <summary>
    /// Status and Mode are plain ints, so the code that sets them defines their meaning.
    /// </summary>
    public int Status { get; set; }
    public int Total { get; set; }
    public int Achieved { get; set; }
    public int Diverged { get; set; }
    public int Failed { get; set; }
    public double AchievedFraction { get; set; }
    public DateTime? GoalReachedAt { get; set; }
    public int Mode { get; set; }
    public DateTimeOffset? Deadline { get; set; }
    public bool HasPredicate { get; set; }
    public DateTimeOffset? SlaBreachedAt { get; set; }
    public DateTimeOffset? StalledAt { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance never has null Members.
    /// </summary>
    public List<CollectiveOpMemberProjectionEntity> Members { get; set; } = new();
}

/// <summary>Persisted projection of a member outcome within a collective operation.</summary>
public sealed class CollectiveOpMemberProjectionEntity
{
    public string OpId { get; set; } = null!;
    public string MemberId { get; set; } = null!;
    public string EntityRef { get; set; } = null!;
    public int? ActionOutcome { get; set; }
    public int PredicateState { get; set; }
    public bool Achieved { get; set; }
    public bool Diverged { get; set; }
    public string? LastError { get; set; }
    public int Attempt { get; set; }
    public DateTime? AchievedAt { get; set; }
    public DateTime? RegressedAt { get; set; }

    /// <summary>
    /// The null! initializer only hides nullability warnings; Op stays null until something assigns
    /// it.
    /// </summary>
    public CollectiveOpProjectionEntity Op { get; set; } = null!;
}
