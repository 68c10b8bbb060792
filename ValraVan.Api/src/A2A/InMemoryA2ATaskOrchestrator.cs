/*
 * Keeps A2A tasks in process memory, creating each on submission, choosing an agent and a provider
 * for it, and running the provider call in a background task that later replaces the task's
 * status. Two concurrent dictionaries keyed by task id hold the task objects and the submitting
 * user's id. Every get, list and cancel checks that owner before returning anything. Finished,
 * failed or canceled tasks older than an hour are dropped from both maps at the start of each
 * submission. Callers get the same task instance the background work mutates, so polling sees its
 * state change in place.
 */
using ValraVan.Api.A2A.Models;
using ValraVan.Application.Abstractions;

namespace ValraVan.Api.A2A;

public class InMemoryA2ATaskOrchestrator : IA2ATaskOrchestrator
{
    /// <summary>
    /// Counted after eviction, so only working tasks and those finished within the last hour count
    /// toward the cap.
    /// </summary>
    private const int MaxTasks = 10_000;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IEnumerable<IAgentProvider> _providers;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<InMemoryA2ATaskOrchestrator> _logger;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, A2ATask> _tasks = new();
    /// <summary>
    /// Task id to owner user id, written on submit and removed together with the task; a task with
    /// no entry here is invisible to every owner.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _owners = new();
    /// <summary>
    /// A task finished 61 minutes before a submission is evicted by it; one finished 59 minutes
    /// before stays.
    /// </summary>
    private static readonly TimeSpan CompletedTaskTtl = TimeSpan.FromHours(1);

    public InMemoryA2ATaskOrchestrator(
        IAgentRegistry agentRegistry,
        IEnumerable<IAgentProvider> providers,
        IServiceProvider serviceProvider,
        ILogger<InMemoryA2ATaskOrchestrator> logger)
    {
        _agentRegistry = agentRegistry ?? throw new ArgumentNullException(nameof(agentRegistry));
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<A2ATask> SubmitAsync(A2AMessage message, string ownerUserId, string? requestedSkill, CancellationToken ct)
    {
        // Eviction runs only here, so expired tasks stay in memory until the next submission.
        EvictExpiredTasks();

        // Hitting the cap throws instead of returning a failed task.
        if (_tasks.Count >= MaxTasks)
        {
            _logger.LogWarning("A2A task limit ({Max}) reached, rejecting submission", MaxTasks);
            throw new InvalidOperationException($"A2A task limit ({MaxTasks}) reached. Try again later.");
        }

        var taskId = Guid.NewGuid().ToString();

        var task = new A2ATask
        {
            Id = taskId,
            Status = new A2ATaskStatus { State = A2ATaskState.Working },
            History = [message],
        };
        // Stored before agent lookup, so tasks that end with no agent or provider are still
        // retrievable and later evicted.
        _tasks[taskId] = task;
        _owners[taskId] = ownerUserId;

        // A requested skill with no matching agent falls back to any available agent, and the
        // first agent in the list is used.
        var agents = string.IsNullOrWhiteSpace(requestedSkill)
            ? await _agentRegistry.GetAvailableAsync(null, ct)
            : await _agentRegistry.GetAvailableBySkillAsync(requestedSkill, null, ct);

        if (agents.Count == 0 && !string.IsNullOrWhiteSpace(requestedSkill))
        {
            agents = await _agentRegistry.GetAvailableAsync(null, ct);
        }

        var agent = agents.Count > 0 ? agents[0] : null;

        // Having no agent yields Completed rather than Failed, with an explanatory message.
        if (agent is null)
        {
            _logger.LogWarning("No available agent for A2A task {TaskId}", taskId);
            task.Status = new A2ATaskStatus
            {
                State = A2ATaskState.Completed,
                Message = new A2AMessage
                {
                    Role = "agent",
                    Parts = [new A2AMessagePart { Type = "text", Text = "No agent available to process this request." }],
                },
            };
            task.CompletedAt = DateTime.UtcNow;
            return task;
        }

        // The connection's provider id wins. Otherwise kind "acp" or "a2a" maps to itself and any
        // other kind maps to "claude", e.g. kind "a2a" with no connection gives "a2a".
        var providerId = agent.Connection?.ApiProviderId ?? agent.Kind switch
        {
            "acp" => "acp",
            "a2a" => "a2a",
            _ => "claude",
        };

        // The first provider with that id is used. If none matches, the task ends as Failed.
        var provider = _providers.FirstOrDefault(p => p.ProviderId == providerId);

        if (provider is null)
        {
            _logger.LogWarning("No provider {ProviderId} for agent {AgentId}, task {TaskId}", providerId, agent.AgentId, taskId);
            task.Status = new A2ATaskStatus
            {
                State = A2ATaskState.Failed,
                Message = new A2AMessage
                {
                    Role = "agent",
                    Parts = [new A2AMessagePart { Type = "text", Text = $"No provider '{providerId}' available for agent '{agent.AgentId}'." }],
                },
            };
            task.CompletedAt = DateTime.UtcNow;
            return task;
        }

        // Only text parts with non-null text are kept, joined by newlines: text "a", a non-text
        // part, then text "b" gives "a\nb".
        var instruction = string.Join("\n", message.Parts
            .Where(p => p.Type == "text" && p.Text is not null)
            .Select(p => p.Text!));

        // Not awaited, so the method returns while the task is still Working. The caller's token
        // is also passed to Task.Run and to the provider call.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("A2A task {TaskId} dispatching to agent {AgentId} via {ProviderId}", taskId, agent.AgentId, providerId);

                // Registry calls use CancellationToken.None so marking the agent busy or available
                // is not skipped by cancellation.
                await _agentRegistry.SetBusyAsync(agent.AgentId, null, taskId, CancellationToken.None);

                var request = new AgentExecutionRequest
                {
                    FocusKey = $"a2a:{taskId}",
                    AgentId = agent.AgentId,
                    Instruction = instruction,
                };

                var toolBridge = new NullAgentToolBridge();
                var result = await provider.ExecuteAsync(request, toolBridge, ct);

                // Only the exact string "Completed" maps to Completed. The text falls back from
                // Synthesis to Error to a fixed message. This replaces any status already present,
                // including one set by CancelTaskAsync.
                task.Status = new A2ATaskStatus
                {
                    State = result.Status == "Completed" ? A2ATaskState.Completed : A2ATaskState.Failed,
                    Message = new A2AMessage
                    {
                        Role = "agent",
                        Parts = [new A2AMessagePart { Type = "text", Text = result.Synthesis ?? result.Error ?? "Task completed." }],
                    },
                };
                task.CompletedAt = DateTime.UtcNow;

                _logger.LogInformation("A2A task {TaskId} completed with status {Status}", taskId, result.Status);
            }
            catch (Exception ex)
            {
                // Any exception ends the task as Failed with a generic message; details go only to
                // the log.
                _logger.LogError(ex, "A2A task {TaskId} failed", taskId);
                task.Status = new A2ATaskStatus
                {
                    State = A2ATaskState.Failed,
                    Message = new A2AMessage
                    {
                        Role = "agent",
                        Parts = [new A2AMessagePart { Type = "text", Text = "Task failed due to an internal error." }],
                    },
                };
                task.CompletedAt = DateTime.UtcNow;
            }
            finally
            {
                try
                {
                    // Runs on every path so the agent is released. A failure here is logged and
                    // swallowed.
                    await _agentRegistry.SetAvailableAsync(agent.AgentId, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to mark agent {AgentId} available after A2A task", agent.AgentId);
                }
            }
        }, ct);

        return task;
    }

    public Task<A2ATask?> GetTaskAsync(string taskId, string ownerUserId, CancellationToken ct)
    {
        // Unknown ids and tasks of another owner both give null, so callers cannot tell them
        // apart.
        if (!IsOwnedBy(taskId, ownerUserId))
        {
            return Task.FromResult<A2ATask?>(null);
        }

        _tasks.TryGetValue(taskId, out var task);
        return Task.FromResult(task);
    }

    public Task<IReadOnlyList<A2ATask>> ListTasksAsync(string? contextId, string ownerUserId, CancellationToken ct)
    {
        // A null or empty contextId applies no context filter.
        IReadOnlyList<A2ATask> tasks = _tasks
            .Where(kvp => IsOwnedBy(kvp.Key, ownerUserId))
            .Select(kvp => kvp.Value)
            .Where(t => string.IsNullOrEmpty(contextId) || t.ContextId == contextId)
            .ToList();

        return Task.FromResult(tasks);
    }

    public Task<A2ATask?> CancelTaskAsync(string taskId, string ownerUserId, CancellationToken ct)
    {
        if (!IsOwnedBy(taskId, ownerUserId))
        {
            return Task.FromResult<A2ATask?>(null);
        }

        if (!_tasks.TryGetValue(taskId, out var task))
        {
            return Task.FromResult<A2ATask?>(null);
        }

        // Only sets the status and does not stop the background work. It also applies to
        // already-finished tasks, and resetting CompletedAt restarts their eviction hour.
        task.Status = new A2ATaskStatus { State = A2ATaskState.Canceled };
        task.CompletedAt = DateTime.UtcNow;
        return Task.FromResult<A2ATask?>(task);
    }

    /// <summary>
    /// Ordinal comparison, so owner ids must match exactly, including case.
    /// </summary>
    private bool IsOwnedBy(string taskId, string ownerUserId) =>
        _owners.TryGetValue(taskId, out var owner) && string.Equals(owner, ownerUserId, StringComparison.Ordinal);

    private void EvictExpiredTasks()
    {
        var cutoff = DateTime.UtcNow - CompletedTaskTtl;
        foreach (var kvp in _tasks)
        {
            var t = kvp.Value;
            // Working tasks are never evicted, nor are finished ones with no CompletedAt.
            if (t.Status?.State is A2ATaskState.Completed or A2ATaskState.Failed or A2ATaskState.Canceled)
            {
                if (t.CompletedAt.HasValue && t.CompletedAt.Value < cutoff)
                {
                    // ConcurrentDictionary allows removal while it is being enumerated.
                    _tasks.TryRemove(kvp.Key, out _);
                    _owners.TryRemove(kvp.Key, out _);
                }
            }
        }
    }

    /// <summary>
    /// Tool bridge that rejects all tool calls.
    /// </summary>
    private class NullAgentToolBridge : IAgentToolBridge
    {
        /// <summary>
        /// Every call reports Success false instead of throwing, so the provider receives an error
        /// result.
        /// </summary>
        public Task<AgentToolCallResult> ExecuteToolAsync(
            string toolName,
            Dictionary<string, object> parameters,
            CancellationToken cancellationToken = default)
        {
            return Task.FromResult(new AgentToolCallResult
            {
                Success = false,
                Error = "Tool calls not available in A2A context",
            });
        }

        /// <summary>
        /// The empty list advertises no tools to the agent.
        /// </summary>
        public IReadOnlyList<AgentToolDefinition> GetAvailableTools() =>
            Array.Empty<AgentToolDefinition>();
    }
}
