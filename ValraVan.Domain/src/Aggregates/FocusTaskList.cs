namespace ValraVan.Domain.Aggregates;

/// <summary>
/// A specialized TaskList for the /focus workflow that tracks claimed sub-tasks
/// during code generation, enabling evidence-based progress tracking.
/// </summary>
public record FocusTaskList
{
    public List<FocusTask> Tasks { get; init; } = new();
    /// <summary>
    /// CreatedAt is stamped in UTC when the list is constructed, not when tasks are added to it.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// A single focus sub-task with ownership enforcement via claim-before-assert.
/// </summary>
public record FocusTask
{
    public string Id { get; init; } = "";
    public string Description { get; init; } = string.Empty;
    public string? Expertise { get; init; }
    public FocusTaskStatus Status { get; init; } = FocusTaskStatus.Pending;
    public string? ClaimedBy { get; init; }
    public DateTime? ClaimedAt { get; init; }
    public DateTime? CompletedAt { get; init; }

    /// <summary>Optional phase number for dependency ordering.</summary>
    public int? Phase { get; init; }

    /// <summary>Indices of tasks this depends on (by Id).</summary>
    public List<string> DependsOn { get; init; } = new();

    /// <summary>
    /// Each call draws a fresh GUID string for Id, so tasks with identical descriptions stay
    /// distinct. Status starts Pending, with no claim or completion time.
    /// </summary>
    public static FocusTask CreateNew(string description, string? expertise = null, int? phase = null, List<string>? dependsOn = null)
    {
        return new FocusTask
        {
            Id = System.Guid.NewGuid().ToString(),
            Description = description,
            Expertise = expertise,
            Phase = phase,
            DependsOn = dependsOn ?? new()
        };
    }
}
