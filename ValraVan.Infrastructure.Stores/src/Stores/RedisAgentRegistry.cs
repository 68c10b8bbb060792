/*
 * Keeps agent cards in Redis as JSON strings, with index sets next to them: all agents, per user,
 * per skill, per workstation and online. Queries read ids from one of these sets and then load the
 * matching cards in one bulk read. Registration and unregistration queue the card, the heartbeat
 * key and every index change in one pipelined batch. Later mutations read the card, change it in
 * memory and write the whole JSON back. The heartbeat key expires after the timeout in
 * AgentRegistryOptions. Most changes end by publishing a type-and-data message on the owning
 * user's fleet channel.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;
using System.Text.RegularExpressions;
using ValraVan.SharedKernel;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed agent registry for horizontal scaling and agent persistence.
///
/// Key schema:
///   coherence:agents:{agentId}                  → JSON AgentCard
///   coherence:agents:{agentId}:heartbeat        → heartbeat ticks (expires after the heartbeat timeout)
///   coherence:agents:_index                     → SET of all agent IDs
///   coherence:agents:user:{userId}              → SET of agent IDs per user
///   coherence:agents:skill:{skill}              → SET of agent IDs per skill
///   coherence:agents:workstation:{workstation}  → SET of agent IDs per workstation
///   coherence:agents:online                     → SET of online agent IDs
/// </summary>
public class RedisAgentRegistry : IAgentRegistry
{
    // Validated identifiers: alphanumeric, hyphens, underscores, dots — max 256 chars
    private static readonly Regex s_safeIdentifier = new(@"^[a-zA-Z0-9\-_.]{1,256}\z", RegexOptions.Compiled);

    /// <summary>
    /// Both handles come from the multiplexer passed to the constructor. _db serves every key and
    /// set command, and _subscriber is used only to publish fleet events.
    /// </summary>
    private readonly IDatabase                       _db;
    private readonly ISubscriber                     _subscriber;
    private readonly AgentRegistryOptions            _options;
    private readonly ILogger<RedisAgentRegistry>     _logger;

    /// <summary>
    /// Every key is built from this prefix. The card key is the prefix plus the raw agent id, so id
    /// abc gives coherence:agents:abc, and its heartbeat key is coherence:agents:abc:heartbeat.
    /// </summary>
    private const string Prefix       = "coherence:agents:";
    private const string IndexKey     = "coherence:agents:_index";
    private const string OnlineKey    = "coherence:agents:online";
    /// <summary>
    /// Events go to one channel per owning user; user u1 publishes on fleet:realtime:u1.
    /// </summary>
    private const string FleetChannelPrefix = "fleet:realtime:";

    public RedisAgentRegistry(
        IConnectionMultiplexer redis,
        IOptions<AgentRegistryOptions> options,
        ILogger<RedisAgentRegistry> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db         = redis.GetDatabase();
        _subscriber = redis.GetSubscriber();
        // A null options wrapper or value falls back to the defaults: a 90 second heartbeat and 10
        // agents per user.
        _options    = options?.Value ?? new AgentRegistryOptions();
        _logger     = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    #region IAgentRegistry — Registration

    /// <summary>
    /// Validates the input, then picks the agent id and merges with any existing card that has the
    /// same owner. It then writes the card, the indexes and the heartbeat in one batch and
    /// publishes agent_registered or agent_updated.
    /// </summary>
    public async Task<AgentCard> RegisterAsync(AgentRegistration registration, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(registration);
        if (string.IsNullOrWhiteSpace(registration.UserId))
            throw new ArgumentException("UserId is required", nameof(registration));
        if (string.IsNullOrWhiteSpace(registration.Name))
            throw new ArgumentException("Name is required", nameof(registration));

        // Validate Uid if supplied
        if (!string.IsNullOrWhiteSpace(registration.Uid) && !s_safeIdentifier.IsMatch(registration.Uid))
            throw new ArgumentException(
                "Uid contains invalid characters", nameof(registration));

        // Validate skill names
        if (registration.Skills is not null)
        {
            foreach (var skill in registration.Skills)
            {
                // Each skill is later placed verbatim in a skill index key. One bad name rejects
                // the whole registration before anything is written.
                if (!s_safeIdentifier.IsMatch(skill))
                    throw new ArgumentException(
                        $"Skill name '{skill}' contains invalid characters",
                        nameof(registration));
            }
        }

        // Unlike Uid, a whitespace-only workstation name is not treated as absent, so it fails the
        // pattern and throws.
        if (!string.IsNullOrEmpty(registration.WorkstationName) &&
            !s_safeIdentifier.IsMatch(registration.WorkstationName))
            throw new ArgumentException(
                "WorkstationName contains invalid characters",
                nameof(registration));

        // Use the explicit UID (e.g. AETHER_ID from a bridge) if provided, otherwise
        // generate a fresh GUID.  Because the key is a SET (idempotent SADD), using
        // the user's identifier means re-registration overwrites the existing entry
        // rather than accumulating duplicates on every bridge restart.
        var agentId = !string.IsNullOrWhiteSpace(registration.Uid)
            ? registration.Uid
            : Guid.NewGuid().ToString();

        // The per-user set is the one counted against MaxAgentsPerUser and filled below.
        var userKey = $"{Prefix}user:{registration.UserId}";

        // Look up existing agent record (present on re-registration path)
        var existingJson = await _db.StringGetAsync(Prefix + agentId);
        AgentCard? existing = null;
        if (!existingJson.IsNullOrEmpty)
        {
            // If the stored JSON deserializes to null, existing stays null and the call proceeds
            // as a new registration.
            existing = JsonSerializer.Deserialize<AgentCard>(
                existingJson.ToString(), SafeJson.CamelCase);

            // SECURITY: Block cross-user takeover — if the key exists but belongs to a
            // different user, treat it as a new registration under a fresh ID so the
            // agentId is not hijacked.
            if (existing is not null && existing.UserId != registration.UserId)
            {
                existing = null;
                // For example, if Uid agent-1 is already owned by user A and user B registers it,
                // B's agent gets a new GUID and A's card is left as it was.
                agentId  = Guid.NewGuid().ToString();
            }
        }

        // Per-user limit — re-registrations are exempt
        if (existing is null)
        {
            // The count is the size of the user's id set. With the default 10, an eleventh new
            // agent throws, while re-registering one of the ten skips this check.
            var userCount = await _db.SetLengthAsync(userKey);
            if (userCount >= _options.MaxAgentsPerUser)
                throw new InvalidOperationException(
                    $"User '{registration.UserId}' has reached the maximum of {_options.MaxAgentsPerUser} registered agents");
        }

        // Registration values win where given. BridgeId and BridgeName fall back to the old card
        // when null or empty, but WorkstationName falls back only when null, so an empty string
        // clears it. MaxConcurrency is clamped, so 0 or -3 becomes 1. Status always restarts at
        // Available.
        var card = new AgentCard
        {
            AgentId         = agentId,
            UserId          = registration.UserId,
            Name            = registration.Name,
            FriendlyName    = existing?.FriendlyName,  // preserve user-set nickname across re-registrations
            WorkstationName = registration.WorkstationName ?? existing?.WorkstationName ?? "",
            BridgeId        = !string.IsNullOrEmpty(registration.BridgeId)   ? registration.BridgeId   : existing?.BridgeId   ?? "",
            BridgeName      = !string.IsNullOrEmpty(registration.BridgeName) ? registration.BridgeName : existing?.BridgeName ?? "",
            Kind            = registration.Kind,
            Status          = AgentStatus.Available,
            Skills          = registration.Skills ?? [],
            MaxConcurrency  = Math.Max(1, registration.MaxConcurrency),
            // Preserve task state across re-registrations — don't orphan running tasks
            CurrentTasks    = existing?.CurrentTasks ?? [],
            Connection      = registration.Connection,
            RegisteredAt    = existing?.RegisteredAt ?? DateTime.UtcNow,
            LastHeartbeat   = DateTime.UtcNow,
            Metadata          = registration.Metadata,
            Borrowable        = existing?.Borrowable ?? false,
            UsageQuota        = existing?.UsageQuota
        };

        // Build Redis batch (pipeline)
        var cardJson   = JsonSerializer.Serialize(card, SafeJson.CamelCase);
        // Commands added to the batch are only queued until Execute sends them together. The tasks
        // list gathers their results so that failures surface at WhenAll.
        var batch      = _db.CreateBatch();
        var tasks      = new List<Task>();

        // If re-registering, remove stale skill / workstation index entries that
        // are no longer present in the updated card.
        if (existing is not null)
        {
            // The comparison ignores case. If the old card had Python and the new list has python,
            // the old index entry is not removed.
            var newSkillSet = new HashSet<string>(card.Skills, StringComparer.OrdinalIgnoreCase);
            foreach (var oldSkill in existing.Skills ?? [])
            {
                if (!newSkillSet.Contains(oldSkill))
                    tasks.Add(batch.SetRemoveAsync($"{Prefix}skill:{oldSkill}", agentId));
            }

            // Ordinal comparison; when the new card has no workstation, the old workstation entry
            // is removed and no new one is added below.
            if (!string.IsNullOrEmpty(existing.WorkstationName) &&
                !string.Equals(existing.WorkstationName, card.WorkstationName, StringComparison.Ordinal))
                tasks.Add(batch.SetRemoveAsync($"{Prefix}workstation:{existing.WorkstationName}", agentId));
        }

        // Base updates
        tasks.Add(batch.StringSetAsync(Prefix + agentId, cardJson));
        tasks.Add(batch.SetAddAsync(IndexKey, agentId));
        tasks.Add(batch.SetAddAsync(userKey, agentId));
        // Every registration puts the agent in the online set, whatever status it had before.
        tasks.Add(batch.SetAddAsync(OnlineKey, agentId));

        // Skill indices
        foreach (var skill in card.Skills)
            tasks.Add(batch.SetAddAsync($"{Prefix}skill:{skill}", agentId));

        // Workstation index
        if (!string.IsNullOrEmpty(card.WorkstationName))
            tasks.Add(batch.SetAddAsync($"{Prefix}workstation:{card.WorkstationName}", agentId));

        // Heartbeat key with TTL
        tasks.Add(batch.StringSetAsync(
            Prefix + agentId + ":heartbeat",
            DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
            TimeSpan.FromSeconds(_options.HeartbeatTimeoutSeconds)));

        // Execute must come before the await, or the queued tasks never complete.
        batch.Execute();
        await Task.WhenAll(tasks);

        _logger.LogInformation(
            "Agent {AgentId} {Action} (kind={Kind}, skills=[{Skills}])",
            agentId, existing is null ? "registered" : "re-registered", card.Kind, string.Join(", ", card.Skills));

        // Publishes only after the batch has finished. The payload carries the card's values, not
        // the raw registration.
        await PublishFleetEventAsync(
            card.UserId,
            existing is null ? "agent_registered" : "agent_updated",
            new { agentId, name = card.Name, kind = card.Kind, skills = card.Skills, maxConcurrency = card.MaxConcurrency });

        return card;
    }

    /// <summary>
    /// Does nothing for an unknown id and throws when the caller is not the owner. Otherwise it
    /// removes the card, the heartbeat and every index entry that the card lists, then publishes
    /// agent_unregistered.
    /// </summary>
    public async Task UnregisterAsync(string agentId, string userId, CancellationToken ct)
    {
        var card = await GetAsync(agentId, ct);
        if (card is null) return;
        if (card.UserId != userId)
            throw new UnauthorizedAccessException(
                $"User '{userId}' does not own agent '{agentId}'");

        // Cleanup is driven by the stored card's skills and workstation. Index entries for names
        // no longer on the card are not touched.
        var batch = _db.CreateBatch();
        var tasks = new List<Task>
        {
            batch.KeyDeleteAsync(Prefix + agentId),
            batch.KeyDeleteAsync(Prefix + agentId + ":heartbeat"),
            batch.SetRemoveAsync(IndexKey, agentId),
            batch.SetRemoveAsync($"{Prefix}user:{userId}", agentId),
            batch.SetRemoveAsync(OnlineKey, agentId)
        };

        // The skill and workstation indexes are cleared too, so no lookup finds the agent.
        foreach (var skill in card.Skills)
            tasks.Add(batch.SetRemoveAsync($"{Prefix}skill:{skill}", agentId));
        if (!string.IsNullOrEmpty(card.WorkstationName))
            tasks.Add(batch.SetRemoveAsync($"{Prefix}workstation:{card.WorkstationName}", agentId));

        batch.Execute();
        await Task.WhenAll(tasks);

        _logger.LogInformation("Agent {AgentId} unregistered", agentId);

        await PublishFleetEventAsync(userId, "agent_unregistered", new { agentId });
    }

    #endregion

    #region IAgentRegistry — Queries

    /// <summary>
    /// Returns null both for a missing key and for an empty string value.
    /// </summary>
    public async Task<AgentCard?> GetAsync(string agentId, CancellationToken ct)
    {
        var json = await _db.StringGetAsync(Prefix + agentId);
        if (json.IsNullOrEmpty) return null;
        return JsonSerializer.Deserialize<AgentCard>(json.ToString(), SafeJson.CamelCase);
    }

    /// <summary>
    /// Ids in the set whose card key is gone are dropped by LoadCardsAsync, so the result can be
    /// shorter than the set.
    /// </summary>
    public async Task<IReadOnlyList<AgentCard>> GetByUserAsync(string userId, CancellationToken ct)
    {
        var ids = await _db.SetMembersAsync($"{Prefix}user:{userId}");
        return await LoadCardsAsync(ids, ct);
    }

    public async Task<IReadOnlyList<AgentCard>> GetBySkillAsync(string skill, CancellationToken ct)
    {
        var ids = await _db.SetMembersAsync($"{Prefix}skill:{skill}");
        return await LoadCardsAsync(ids, ct);
    }

    public async Task<IReadOnlyList<AgentCard>> GetAllAsync(CancellationToken ct)
    {
        var ids = await _db.SetMembersAsync(IndexKey);
        return await LoadCardsAsync(ids, ct);
    }

    /// <summary>
    /// Online agents that still have spare capacity, optionally only those of one user. Status
    /// itself is not checked; only membership in the online set and the task count count.
    /// </summary>
    public async Task<IReadOnlyList<AgentCard>> GetAvailableAsync(string? userId, CancellationToken ct)
    {
        RedisValue[] ids;

        if (!string.IsNullOrEmpty(userId))
        {
            // A fresh GUID per call keeps concurrent calls from sharing or deleting each other's
            // intersection result.
            var tempKey = $"{Prefix}_temp:{Guid.NewGuid():N}";
            var userKey = $"{Prefix}user:{userId}";
            // Redis stores the intersection of the user's ids and the online ids under the
            // temporary key, which is read and then deleted.
            await _db.SetCombineAndStoreAsync(SetOperation.Intersect, tempKey, userKey, OnlineKey);

            ids = await _db.SetMembersAsync(tempKey);
            await _db.KeyDeleteAsync(tempKey);
        }
        else
        {
            ids = await _db.SetMembersAsync(OnlineKey);
        }

        var cards = await LoadCardsAsync(ids, ct);

        // With MaxConcurrency 2, an agent with 1 task is returned and one with 2 tasks is not.
        return cards.Where(c => c.CurrentTasks.Count < c.MaxConcurrency).ToList();
    }

    /// <summary>
    /// Filters in memory over GetAvailableAsync rather than reading the skill index, matching
    /// skills case-insensitively. A blank skill returns every available agent.
    /// </summary>
    public async Task<IReadOnlyList<AgentCard>> GetAvailableBySkillAsync(
        string skill, string? userId, CancellationToken ct)
    {
        var available = await GetAvailableAsync(userId, ct);
        if (string.IsNullOrWhiteSpace(skill)) return available;

        return available
            .Where(c => c.Skills.Any(s => s.Equals(skill, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    #endregion

    #region IAgentRegistry — Mutations

    /// <summary>
    /// Overwrites the status and keeps the online set in step. Available, Connected and Busy add
    /// the agent, and any other status removes it. Publishes both status names as strings.
    /// </summary>
    public async Task UpdateStatusAsync(string agentId, AgentStatus status, CancellationToken ct)
    {
        var card = await GetAsync(agentId, ct);
        if (card is null) return;

        var previousStatus = card.Status;
        card.Status = status;
        await SaveCardAsync(card);

        // Update online set
        if (status == AgentStatus.Available || status == AgentStatus.Connected || status == AgentStatus.Busy)
        {
            await _db.SetAddAsync(OnlineKey, agentId);
        }
        else
        {
            await _db.SetRemoveAsync(OnlineKey, agentId);
        }

        _logger.LogInformation("Agent {AgentId} status changed: {Previous} → {New}",
            agentId, previousStatus, status);

        await PublishFleetEventAsync(card.UserId, "agent_status_changed",
            new { agentId, previousStatus = previousStatus.ToString(), currentStatus = status.ToString() });
    }

    /// <summary>
    /// Adds a task only when both focusKey and taskId are non-empty, yet always saves and publishes
    /// agent_busy. With MaxConcurrency 2, the first task leaves the status as it is and the second
    /// sets Busy.
    /// </summary>
    public async Task SetBusyAsync(string agentId, string focusKey, string taskId, CancellationToken ct)
    {
        var card = await GetAsync(agentId, ct);
        if (card is null) return;

        if (!string.IsNullOrEmpty(focusKey) && !string.IsNullOrEmpty(taskId))
        {
            card.CurrentTasks.Add(new AgentTaskRef
            {
                FocusKey   = focusKey,
                TaskId     = taskId,
                AssignedAt = DateTime.UtcNow
            });
        }

        card.LastActiveAt = DateTime.UtcNow;

        if (card.CurrentTasks.Count >= card.MaxConcurrency)
            card.Status = AgentStatus.Busy;

        await SaveCardAsync(card);

        _logger.LogDebug("Agent {AgentId} busy on {FocusKey}/{TaskId} ({Current}/{Max})",
            agentId, focusKey, taskId, card.CurrentTasks.Count, card.MaxConcurrency);

        await PublishFleetEventAsync(card.UserId, "agent_busy",
            new { agentId, focusKey, taskId, currentTasks = card.CurrentTasks.Count, maxConcurrency = card.MaxConcurrency });
    }

    /// <summary>
    /// Removes the last entry in the list, not a particular task, so tasks [A, B] become [A]. Only
    /// a Busy agent with spare capacity reverts to Available; other statuses stay.
    /// </summary>
    public async Task SetAvailableAsync(string agentId, CancellationToken ct)
    {
        var card = await GetAsync(agentId, ct);
        if (card is null) return;

        // Remove the most recently assigned task
        if (card.CurrentTasks.Count > 0)
            card.CurrentTasks.RemoveAt(card.CurrentTasks.Count - 1);

        // If we've freed capacity, revert to Available from Busy
        if (card.CurrentTasks.Count < card.MaxConcurrency && card.Status == AgentStatus.Busy)
            card.Status = AgentStatus.Available;

        await SaveCardAsync(card);

        _logger.LogDebug("Agent {AgentId} available ({Current}/{Max})",
            agentId, card.CurrentTasks.Count, card.MaxConcurrency);

        await PublishFleetEventAsync(card.UserId, "agent_available", new { agentId });
    }

    /// <summary>
    /// The heartbeat key is refreshed before the card is read, so it is written even for an id that
    /// has no card.
    /// </summary>
    public async Task RecordHeartbeatAsync(string agentId, CancellationToken ct)
    {
        // Update TTL by re-setting heartbeat key
        var heartbeatKey = Prefix + agentId + ":heartbeat";
        await _db.StringSetAsync(
            heartbeatKey,
            DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
            TimeSpan.FromSeconds(_options.HeartbeatTimeoutSeconds));

        // Also update the card's LastHeartbeat
        var json = await _db.StringGetAsync(Prefix + agentId);
        var card = json.IsNullOrEmpty ? null : JsonSerializer.Deserialize<AgentCard>(json.ToString(), SafeJson.CamelCase);
        if (card is not null)
        {
            // The card is written back only while it still holds what was read. A status or task
            // change made by another call since the read is kept, and the card keeps its earlier
            // LastHeartbeat until the next heartbeat.
            card.LastHeartbeat = DateTime.UtcNow;
            var tx = _db.CreateTransaction();
            // The condition compares against the exact JSON string read above.
            tx.AddCondition(Condition.StringEqual(Prefix + agentId, json));
            _ = tx.StringSetAsync(Prefix + agentId, JsonSerializer.Serialize(card, SafeJson.CamelCase));
            // The boolean result is ignored, so a failed condition ends the call without error or
            // retry.
            await tx.ExecuteAsync();
        }
    }

    /// <summary>
    /// Both values are overwritten, so passing null clears any quota. No fleet event is published.
    /// </summary>
    public async Task UpdateBorrowableAsync(
        string agentId, bool borrowable, AgentUsageQuota? usageQuota, CancellationToken ct)
    {
        var card = await GetAsync(agentId, ct);
        if (card is null) return;

        card.Borrowable  = borrowable;
        card.UsageQuota  = usageQuota;
        await SaveCardAsync(card);

        _logger.LogDebug("Agent {AgentId} borrowable={Borrowable}", agentId, borrowable);
    }

    /// <summary>
    /// A null name clears the nickname. RegisterAsync later carries whatever value is stored here.
    /// </summary>
    public async Task UpdateFriendlyNameAsync(string agentId, string? friendlyName, CancellationToken ct)
    {
        var card = await GetAsync(agentId, ct);
        if (card is null) return;

        card.FriendlyName = friendlyName;
        await SaveCardAsync(card);

        _logger.LogDebug("Agent {AgentId} friendly name set to '{FriendlyName}'", agentId, friendlyName);
    }

    /// <summary>
    /// Exact key match on the name. Agents with an empty workstation are never added to any
    /// workstation set.
    /// </summary>
    public async Task<IReadOnlyList<AgentCard>> GetByWorkstationAsync(string workstationName, CancellationToken ct)
    {
        var ids = await _db.SetMembersAsync($"{Prefix}workstation:{workstationName}");
        return await LoadCardsAsync(ids, ct);
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Replaces the whole card JSON without an expiry and without touching any index or the online
    /// set. Callers keep those in step themselves.
    /// </summary>
    private async Task SaveCardAsync(AgentCard card)
    {
        var json = JsonSerializer.Serialize(card, SafeJson.CamelCase);
        await _db.StringSetAsync(Prefix + card.AgentId, json);
    }

    /// <summary>
    /// Loads all cards in one multi-key read. Missing keys and JSON that deserializes to null are
    /// skipped, and the order follows the ids array.
    /// </summary>
    private async Task<IReadOnlyList<AgentCard>> LoadCardsAsync(RedisValue[] ids, CancellationToken ct)
    {
        if (ids.Length == 0) return [];

        // Id abc becomes key coherence:agents:abc.
        var keys = ids.Select(id => (RedisKey)$"{Prefix}{id}").ToArray();
        var jsonResults = await _db.StringGetAsync(keys);

        var cards = new List<AgentCard>(jsonResults.Length);
        foreach (var json in jsonResults)
        {
            if (json.IsNullOrEmpty) continue;
            var card = JsonSerializer.Deserialize<AgentCard>(json.ToString(), SafeJson.CamelCase);
            if (card is not null) cards.Add(card);
        }

        return cards;
    }

    #endregion

    #region Realtime Fleet Pub/Sub

    /// <summary>
    /// Every error is caught and logged as a warning, so a failed publish never undoes or fails the
    /// Redis writes that came before it.
    /// </summary>
    private async Task PublishFleetEventAsync(string userId, string eventType, object payload)
    {
        try
        {
            var channel = $"{FleetChannelPrefix}{userId}";
            var message = new { type = eventType, data = payload };
            var json    = JsonSerializer.Serialize(message, SafeJson.CamelCase);
            // Literal makes the name an exact channel rather than a subscription pattern.
            await _subscriber.PublishAsync(RedisChannel.Literal(channel), json);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish fleet event {EventType}", eventType);
        }
    }

    #endregion
}
