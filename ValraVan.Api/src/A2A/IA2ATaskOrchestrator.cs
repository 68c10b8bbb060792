using ValraVan.Api.A2A.Models;

namespace ValraVan.Api.A2A;

/// <summary>
/// Runs A2A tasks on registered agents; every lookup is scoped to the task's owner.
/// </summary>
public interface IA2ATaskOrchestrator
{
    /// <summary>Creates a task for <paramref name="message"/> and starts it on an available agent.</summary>
    Task<A2ATask> SubmitAsync(A2AMessage message, string ownerUserId, string? requestedSkill, CancellationToken ct);

    /// <summary>The task, or null when it does not exist or belongs to someone else.</summary>
    Task<A2ATask?> GetTaskAsync(string taskId, string ownerUserId, CancellationToken ct);

    /// <summary>The owner's tasks, optionally only those of one context.</summary>
    Task<IReadOnlyList<A2ATask>> ListTasksAsync(string? contextId, string ownerUserId, CancellationToken ct);

    /// <summary>Marks the task canceled; null when it does not exist or belongs to someone else.</summary>
    Task<A2ATask?> CancelTaskAsync(string taskId, string ownerUserId, CancellationToken ct);
}
