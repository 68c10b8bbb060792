using ValraVan.Api.A2A.Models;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;
using StackExchange.Redis;

namespace ValraVan.Api.A2A;

/// <summary>
/// Redis-backed A2A task orchestrator — the multi-node counterpart of <see cref="A2ATaskOrchestrator"/>.
/// A task submitted on instance A is persisted to SharedRedis under
/// <c>a2a:task:{id}</c>, so any other instance behind the LB can answer
/// <see cref="GetTaskAsync"/> / <see cref="CancelTaskAsync"/> polls (e.g. <c>tasks/get</c> with
/// the same taskId). Stored with a 24h TTL, mirroring the single-node <c>TaskTtl</c>.
/// <para>
/// NOTE — discovery floor: agents and providers are discovered from
/// <c>_agentRegistry.GetAvailableAsync</c> / <c>providers.FirstOrDefault</c>. A task submitted on
/// instance A can only be *executed* on another instance B if B has the same agent registered and
/// the same provider configured — discovery is NOT centralized. This Redis orchestrator only
/// centralizes *task state* (submit-once, poll-anywhere).
/// </para>
/// </summary>
public sealed class RedisA2ATaskOrchestrator : IA2ATaskOrchestrator
{
    private const string TaskKeyPrefix = "a2a:task:";
    private readonly IConnectionMultiplexer _redis;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IEnumerable<IAgentProvider> _providers;
    private readonly ILogger<RedisA2ATaskOrchestrator> _logger;

    private static readonly TimeSpan TaskTtl = TimeSpan.FromHours(24);
    private const string ContextTasksPrefix = "a2a:tasks:";

    /// <summary>Tool bridge for A2A contexts — tool calls are not supported in A2A.</summary>
    private sealed class NullAgentToolBridge : IAgentToolBridge
    {
        /// <summary>
        /// Every tool call fails with a result instead of throwing, and no tools are advertised, so
        /// the provider runs text-only.
        /// </summary>
        public Task<AgentToolCallResult> ExecuteToolAsync(string toolName, Dictionary<string, object?> parameters, CancellationToken cancellationToken = default)
            => Task.FromResult(new AgentToolCallResult { Success = false, Error = "Tool calls not available in A2A context" });

        public IReadOnlyList<AgentToolDefinition> GetAvailableTools() => Array.Empty<AgentToolDefinition>();
    }

    public RedisA2ATaskOrchestrator(
        IConnectionMultiplexer redis,
        IAgentRegistry agentRegistry,
        IEnumerable<IAgentProvider> providers,
        ILogger<RedisA2ATaskOrchestrator> logger)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _agentRegistry = agentRegistry ?? throw new ArgumentNullException(nameof(agentRegistry));
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<A2ATask> SubmitAsync(A2AMessage message, string ownerUserId, string? requestedSkill, CancellationToken ct)
    {
        // A fresh GUID string also becomes the Redis key suffix, giving "a2a:task:{guid}".
        var taskId = Guid.NewGuid().ToString();

        // Create initial task in Working state.
        var task = new A2ATask
        {
            Id = taskId,
            Status = new A2ATaskStatus { State = A2ATaskState.Working },
            History = [message],
        };

        var agents = string.IsNullOrWhiteSpace(requestedSkill)
            ? await _agentRegistry.GetAvailableAsync(ct: ct)
            : await _agentRegistry.GetAvailableBySkillAsync(requestedSkill, ct: ct);
        // A skill with no matching agent falls back to any available agent, not to "no agent".
        // This second lookup only happens when a skill was named.
        if (agents.Count == 0 && !string.IsNullOrWhiteSpace(requestedSkill))
        {
            agents = await _agentRegistry.GetAvailableAsync(ct: ct);
        }
        var agent = agents.Count > 0 ? agents[0] : null;

        // No agent is reported as Completed with an explanatory message, not Failed. The
        // missing-provider case just below is the one that uses Failed.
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
            await PersistTaskAsync(task, ownerUserId);
            return task;
        }

        // An explicit connection provider wins. Otherwise the agent kind picks it, and any kind
        // other than "acp" or "a2a" maps to "claude".
        var providerId = agent.Connection?.ApiProviderId ?? agent.Kind switch
        {
            "acp" => "acp", "a2a" => "a2a", _ => "claude",
        };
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
            await PersistTaskAsync(task, ownerUserId);
            return task;
        }

        // Persist the Working task BEFORE flipping the agent Busy, so a rejection at
        // SetBusyAsync still leaves a locatable task (marked Failed by the background handler)
        // instead of an unknown id.
        await PersistTaskAsync(task, ownerUserId);

        // Only text parts with non-null text reach the provider, joined by newlines. A message
        // with no text parts yields an empty instruction.
        var instruction = string.Join("\n",
            message.Parts.Where(p => p.Type == "text" && p.Text is not null).Select(p => p.Text));

        // Fire-and-forget: the caller gets the Working task right away and polls GetTaskAsync for
        // the result. The closure keeps changing this same task instance, and each change is
        // persisted again.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("A2A task {TaskId} dispatching to agent {AgentId} via {ProviderId}",
                    taskId, agent.AgentId, providerId);

                // Runs inside the background job with CancellationToken.None, so an aborted HTTP
                // request cannot stop marking the agent busy or the execution that follows.
                await _agentRegistry.SetBusyAsync(agent.AgentId, focusKey: null!, taskId: taskId, ct: CancellationToken.None);

                var request = new AgentExecutionRequest
                {
                    FocusKey = $"a2a:{taskId}",
                    AgentId = agent.AgentId,
                    Instruction = instruction,
                };

                var toolBridge = new NullAgentToolBridge();
                var providerResult = await provider.ExecuteAsync(request, toolBridge, CancellationToken.None);

                // Re-read the stored record instead of trusting the local copy, because a cancel
                // from any instance only changes the cached entry. Without this check a late
                // provider result would overwrite Canceled with Completed or Failed.
                var latest = await FetchEnvelopeAsync(taskId);
                if (latest?.Task?.Status?.State == A2ATaskState.Canceled)
                {
                    _logger.LogInformation("A2A task {TaskId} skipping completion — already canceled", taskId);
                    return;
                }

                task.Status = new A2ATaskStatus
                {
                    State = providerResult.Status == "Completed" ? A2ATaskState.Completed : A2ATaskState.Failed,
                    Message = new A2AMessage
                    {
                        Role = "agent",
                        Parts = [new A2AMessagePart { Type = "text", Text = providerResult.Synthesis ?? providerResult.Error ?? "Task completed." }],
                    },
                };
                task.CompletedAt = DateTime.UtcNow;
                await PersistTaskAsync(task, ownerUserId);

                _logger.LogInformation("A2A task {TaskId} completed with status {Status}", taskId, providerResult.Status);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "A2A task {TaskId} failed", taskId);
                // Same cancel check as the success path, so a provider exception after a cancel
                // does not turn the task back into Failed.
                var latest = await FetchEnvelopeAsync(taskId);
                if (latest?.Task?.Status?.State == A2ATaskState.Canceled) return;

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
                await PersistTaskAsync(task, ownerUserId);
            }
            finally
            {
                // SetAvailableAsync is guarded on its own so a registry failure here is logged and
                // never escapes an unobserved background task.
                try
                {
                    await _agentRegistry.SetAvailableAsync(agent.AgentId, ct: CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to mark agent {AgentId} available after A2A task", agent.AgentId);
                }
            }
        }, CancellationToken.None);

        return task;
    }

    public async Task<A2ATask?> GetTaskAsync(string taskId, string ownerUserId, CancellationToken ct)
    {
        var envelope = await FetchEnvelopeAsync(taskId);
        // A missing record and a record owned by someone else both give null, so callers cannot
        // tell "not found" from "not yours".
        return IsOwnedBy(envelope, ownerUserId) ? envelope!.Task : null;
    }

    public async Task<IReadOnlyList<A2ATask>> ListTasksAsync(string? contextId, string ownerUserId, CancellationToken ct)
    {
        var db = _redis.GetDatabase();

        // Key off the durable per-owner index SET (a2a:tasks:owner:{ownerUserId}) and fetch all
        // task records in a single bulk GET.
        var ownerKey = OwnerSetKey(ownerUserId);
        var members = await db.SetMembersAsync(ownerKey);
        if (members.Length == 0)
        {
            return Array.Empty<A2ATask>();
        }

        var taskKeys = members.Select(m => (RedisKey)TaskKey((string)m!)).ToArray();
        var values = await db.StringGetAsync(taskKeys);

        var tasks = new List<A2ATask>(values.Length);
        var orphanIds = new List<RedisValue>();

        for (var idx = 0; idx < values.Length; idx++)
        {
            var value = values[idx];
            if (value.IsNullOrEmpty)
            {
                // Members and values line up by index, because the bulk GET returns one value per
                // key in request order. An empty value means the task key has expired or was never
                // written.
                orphanIds.Add(members[idx]);
                continue;
            }

            // Deserialize the envelope once; apply the owner + optional context filters against it.
            var envelope = DeserializeEnvelope((string)value!);
            // A record owned by someone else or lacking an owner is skipped, not pruned. It still
            // exists and may belong to another user's index.
            if (!IsOwnedBy(envelope, ownerUserId))
            {
                continue;
            }
            var task = envelope!.Task;

            if (!string.IsNullOrEmpty(contextId) && task.ContextId != contextId)
            {
                continue;
            }

            tasks.Add(task);
        }

        // Clean up index members whose task key has expired or vanished.
        if (orphanIds.Count > 0)
        {
            // Pruning is fire-and-forget, so the listing never waits on it. A failed removal only
            // leaves the member behind for the next call to prune again.
            _ = db.SetRemoveAsync(ownerKey, orphanIds.ToArray(), CommandFlags.FireAndForget);
            _ = db.SetRemoveAsync(AllTasksSetKey, orphanIds.ToArray(), CommandFlags.FireAndForget);
        }

        return tasks;
    }

    public async Task<A2ATask?> CancelTaskAsync(string taskId, string ownerUserId, CancellationToken ct)
    {
        var envelope = await FetchEnvelopeAsync(taskId);
        if (!IsOwnedBy(envelope, ownerUserId))
        {
            return null;
        }

        var task = envelope!.Task;

        // Cancel only rewrites the stored state; it does not stop the running provider call. The
        // background job sees Canceled when it re-reads the record and skips its own write.
        // Cancelling an already finished task still overwrites its final state.
        task.Status = new A2ATaskStatus { State = A2ATaskState.Canceled };
        task.CompletedAt = DateTime.UtcNow;

        await PersistTaskAsync(task, ownerUserId);

        return task;
    }

    // ── Internals ────────────────────────────────────────────

    /// <summary>All server task ids, for stale-entry pruning.</summary>
    private const string AllTasksSetKey = "a2a:tasks:all";

    /// <summary>
    /// Prefix for the durable per-owner task-id index (<see cref="OwnerSetKey"/>). Centralized so the
    /// key format is defined once rather than interpolated independently in several call sites.
    /// </summary>
    private const string OwnerTasksPrefix = "a2a:tasks:owner:";

    /// <summary>
    /// TTL for the per-owner + all-tasks index SETs. Longer than <see cref="TaskTtl"/> (24h) so
    /// the index outlives a few idle task lifetimes; ListTasksAsync still prunes orphans for
    /// any member whose task key has already TTL'd or vanished.
    /// </summary>
    private static readonly TimeSpan IndexSetTtl = TimeSpan.FromHours(48);

    private async Task PersistTaskAsync(A2ATask task, string ownerUserId)
    {
        var db = _redis.GetDatabase();
        var taskKey = TaskKey(task.Id);
        var value = new RedisA2ATaskEnvelope
        {
            Task = task,
            CompletedAtUtc = task.CompletedAt,
            OwnerUserId = ownerUserId,
        };
        var json = JsonSerializer.Serialize(value, SafeJson.CamelCase);
        // Every persist rewrites the whole record and resets the 24h TTL, so each status change
        // extends the task's life.
        await db.StringSetAsync(taskKey, json, TaskTtl);

        // Index into the per-owner SET and the all-tasks SET (global cleanup).
        var ownerKey = OwnerSetKey(ownerUserId);
        await db.SetAddAsync(ownerKey, task.Id);
        // The expiry is refreshed on every write, so an index SET lives 48h past its newest task.
        // Older members can outlive their task keys, and ListTasksAsync prunes those.
        await db.KeyExpireAsync(ownerKey, IndexSetTtl);
        await db.SetAddAsync(AllTasksSetKey, task.Id);
        await db.KeyExpireAsync(AllTasksSetKey, IndexSetTtl);

        // Also index into a context-specific SET.
        if (!string.IsNullOrEmpty(task.ContextId))
        {
            var contextKey = ContextSetKey(task.ContextId);
            await db.SetAddAsync(contextKey, task.Id);
            await db.KeyExpireAsync(contextKey, IndexSetTtl);
        }
    }

    private async Task<RedisA2ATaskEnvelope?> FetchEnvelopeAsync(string taskId)
    {
        var db = _redis.GetDatabase();
        var value = await db.StringGetAsync(TaskKey(taskId));
        if (value.IsNullOrEmpty)
        {
            return null;
        }

        return DeserializeEnvelope((string)value!);
    }

    /// <summary>True when the stored task is owned by the authenticated caller (null owner record == legacy, treated as denied).</summary>
    private static bool IsOwnedBy(RedisA2ATaskEnvelope? envelope, string ownerUserId)
        => envelope?.Task is not null
            && !string.IsNullOrEmpty(envelope.OwnerUserId)
            && string.Equals(envelope.OwnerUserId, ownerUserId, StringComparison.Ordinal);

    private static string TaskKey(string taskId) => $"{TaskKeyPrefix}{taskId}";

    private static string ContextSetKey(string contextId) => $"{ContextTasksPrefix}{contextId}";

    private static string OwnerSetKey(string ownerUserId) => $"{OwnerTasksPrefix}{ownerUserId}";

    /// <summary>Wire format persisted to Redis: the task plus the owner and a UTC completion stamp.</summary>
    private sealed class RedisA2ATaskEnvelope
    {
        public A2ATask Task { get; set; } = new();
        public DateTime? CompletedAtUtc { get; set; }
        /// <summary>Authenticated owner; null/empty when the record predates owner stamping (treated as denied).</summary>
        public string? OwnerUserId { get; set; }
    }

    /// <summary>
    /// Deserializes a stored envelope. Returns null for malformed JSON or when the payload
    /// decodes but carries no task.
    /// </summary>
    private static RedisA2ATaskEnvelope? DeserializeEnvelope(string json)
    {
        RedisA2ATaskEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<RedisA2ATaskEnvelope>(json, SafeJson.CamelCase);
        }
        catch (JsonException)
        {
            envelope = null;
        }

        // A payload that parses but has no task counts as unreadable, so callers see it the same
        // way as a missing key.
        if (envelope?.Task is null)
        {
            return null;
        }

        // CompletedAt always reflects the envelope-level stamp on read.
        envelope.Task.CompletedAt = envelope.CompletedAtUtc;
        return envelope;
    }
}
