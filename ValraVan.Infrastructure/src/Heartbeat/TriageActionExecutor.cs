using System.Text.Json;
using Dispatch.IO;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Heartbeat;
using ValraVan.Application.Heartbeat.Enrichers;
using ValraVan.Application.Heartbeat.Models;
using ValraVan.Domain.Inbox;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Heartbeat;

/// <summary>
/// Infrastructure implementation of <see cref="ITriageActionExecutor"/>.
///
/// This class bridges the application-layer triage contract with concrete
/// execution backends: it creates Experience records (via IExperienceCommands),
/// publishes notifications (via IGateway), emits inbox rows, and
/// dispatches escalation prompts to agents (via IBridgeGateway).
/// </summary>
public sealed class TriageActionExecutor : ITriageActionExecutor
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IBridgeGateway? _bridgeGateway;
    private readonly IAgentRegistry _agentRegistry;
    private readonly IGateway<FocusRealtimeEvent>? _realtimeGateway;
    private readonly IAttachmentOcrTextExtractor? _ocrExtractor;
    private readonly IHeartbeatTriageRuntime? _runtime;
    private readonly bool _bootSynthesizeNotes;
    private readonly ILogger<TriageActionExecutor> _logger;

    public TriageActionExecutor(
        IServiceScopeFactory scopeFactory,
        IAgentRegistry agentRegistry,
        ILogger<TriageActionExecutor> logger,
        IGateway<FocusRealtimeEvent>? realtimeGateway = null,
        IBridgeGateway? bridgeGateway = null,
        IAttachmentOcrTextExtractor? ocrExtractor = null,
        Microsoft.Extensions.Options.IOptions<HeartbeatTriageOptions>? triageOptions = null,
        IHeartbeatTriageRuntime? runtime = null)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _bridgeGateway = bridgeGateway;
        _agentRegistry = agentRegistry ?? throw new ArgumentNullException(nameof(agentRegistry));
        _realtimeGateway = realtimeGateway;
        _ocrExtractor = ocrExtractor;
        _runtime = runtime;
        _bootSynthesizeNotes = triageOptions?.Value.SynthesizeNotes ?? false;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Links a successful agent-triage summary note to the event's entity
    /// thread, so the item reads as a conversation rather than a headless
    /// alert. Triage runs before entity promotion, so the thread does not
    /// exist yet when the event flows through the engine — but every
    /// non-skipped event under an entityKey creates one in the same (or the
    /// batch's next) cycle.
    ///
    /// Best-effort by design: a failure here must never break the
    /// experience/notification/escalation path above. The keyword-classifier
    /// fallback is skipped — its output is templated boilerplate, and
    /// threading boilerplate would be the very noise this exists to remove.
    /// </summary>
    private async Task AttachSummaryToSourceThreadAsync(
        SystemEvent evt,
        TriageDecision decision,
        CancellationToken ct)
    {
        // Without an entity key there is no thread to look up, so the summary stays only on the
        // health aggregate.
        if (string.IsNullOrWhiteSpace(evt.EntityKey))
            return;

        // Events classified by the keyword fallback carry this tag; their summaries are templated,
        // so threading them would only add noise.
        if (decision.Tags.Contains("classifier:rules"))
            return;

        // Runtime gate — the thread summary is a triage side effect too.
        var opts = await CurrentOptionsAsync(ct).ConfigureAwait(false);
        // Read as (!opts?.Attach...) ?? false: when the runtime is not wired opts is null, the
        // whole expression is false, and the summary is attached; only an explicit false setting
        // turns it off.
        if (!opts?.AttachSummaryToItemThread ?? false)
            return;

        // Inbox aggregates are keyed per tenant; an event with no tenantId has nowhere to attach.
        if (evt.Metadata is null ||
            !evt.Metadata.TryGetValue("tenantId", out var tenantId) ||
            string.IsNullOrEmpty(tenantId))
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var aggregates = scope.ServiceProvider.GetService<IInboxAggregateStore>();
            if (aggregates is null)
                return;

            var existing = await aggregates
                .GetByKeyAsync(tenantId, evt.EntityKey, ct)
                .ConfigureAwait(false);
            // Triage runs before entity promotion, so the thread may not exist yet; this is
            // expected and logged at debug, not as a failure.
            if (existing is null)
            {
                _logger.LogDebug(
                    "No inbox thread for {EntityKey}; triage summary stays on the heartbeat head",
                    evt.EntityKey);
                return;
            }

            await aggregates.AttachEventAsync(
                tenantId,
                evt.EntityKey,
                new InboxItemDraft
                {
                    Title = $"Agent: {decision.Summary}",
                    Summary = decision.Reason,
                    ContentType = "heartbeat.triage.summary",
                    Source = "heartbeat",
                    SourceId = $"{evt.Id}:summary",
                    Category = string.IsNullOrEmpty(decision.Category) ? "triage" : decision.Category,
                    Priority = MapPriority(decision.Urgency),
                    Tags = new[] { "heartbeat", "triage-summary", $"urgency:{decision.Urgency}" },
                },
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "Could not attach the triage summary to thread {EntityKey}",
                evt.EntityKey);
        }
    }

    /// <summary>
    /// Routes to the operator-named synthesis agent when it is available;
    /// otherwise the first available agent, as before.
    /// </summary>
    private static AgentCard PreferNamed(
        IReadOnlyList<AgentCard> agents, string? namedAgentId)
    {
        if (!string.IsNullOrWhiteSpace(namedAgentId))
        {
            var named = agents.FirstOrDefault(a =>
                string.Equals(a.AgentId, namedAgentId, StringComparison.OrdinalIgnoreCase));
            if (named is not null)
                return named;
        }
        // Callers only pass a non-empty list, so index 0 always exists; a named agent that is not
        // in the available list falls back here too.
        return agents[0];
    }

    /// <summary>
    /// The live triage settings (effective runtime), or <c>null</c> when the
    /// runtime is not wired. One read per executed decision; the runtime
    /// caches between cycles.
    /// </summary>
    private async Task<HeartbeatTriageOptions?> CurrentOptionsAsync(CancellationToken ct)
    {
        if (_runtime is null)
            return null;
        try
        {
            // Any read failure returns null, so each caller falls back to its own default (boot
            // flag, first-available agent, attach on).
            return (await _runtime.GetAsync(ct).ConfigureAwait(false)).Options;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Could not read runtime triage settings; using boot values");
            return null;
        }
    }

    public async Task ExecuteAsync(SystemEvent evt, TriageDecision decision, CancellationToken ct)
    {
        // Tier strings are compared exactly and case-sensitively; "Silent" or "ESCALATE" fall
        // through to the default branch.
        switch (decision.Tier)
        {
            case "silent":
                _logger.LogDebug("Heartbeat silent — recording audit row for {EventId}", evt.Id);
                await RecordSilentAsync(evt, decision, ct).ConfigureAwait(false);
                break;

            case "note":
                {
                    var exp = await CreateExperienceAsync(evt, decision, "heartbeat-note", ct).ConfigureAwait(false);
                    // The realtime alert needs an experience id, so no alert is sent when
                    // experience creation fails; the inbox row is still emitted.
                    if (exp is not null)
                        await NotifyUserAsync(evt, decision, exp, ct).ConfigureAwait(false);

                    // Emit one row per triage event into the unified inbox.
                    var noteInboxId = await EmitInboxRowAsync(evt, decision, exp?.Id, ct).ConfigureAwait(false);

                    // Show the synthesis on the thread the event belongs to.
                    await AttachSummaryToSourceThreadAsync(evt, decision, ct).ConfigureAwait(false);

                    // Optional LLM synthesis pass.
                    await SynthesizeNoteAsync(evt, decision, noteInboxId, ct).ConfigureAwait(false);
                    break;
                }

            case "escalate":
                {
                    // Emit the inbox escalation FIRST so the dispatched
                    // agent can PATCH (or reject) that row instead of
                    // needing a second create/escalate round-trip. Agents
                    // don't auto-call the API on session start — the
                    // prompt has to point them at the row id and the
                    // lifecycle states. NotifyUserAsync stays at the
                    // EscalateAsync call site for the no-agent fallback.
                    var archiveId = await EmitInboxRowAsync(evt, decision, null, ct).ConfigureAwait(false);

                    // Head-level presence: raise its own escalation
                    // aggregate so an unanswered escalation is top-level
                    // in the inbox, not only as a tag deep in the stream.
                    var escalationHeadId = await EmitEscalationHeadAsync(evt, decision, ct).ConfigureAwait(false);

                    // The escalation head is preferred as the agent's handle; if it could not be
                    // raised, the health aggregate id is used, and with neither the prompt carries
                    // no handle.
                    await EscalateAsync(evt, decision, escalationHeadId ?? archiveId, ct).ConfigureAwait(false);
                    break;
                }

            // No record of any kind is written for an unknown tier, not even the silent audit row;
            // only this warning remains.
            default:
                _logger.LogWarning(
                    "Unknown triage tier '{Tier}' for event {EventId}, treating as silent",
                    decision.Tier, evt.Id);
                break;
        }
    }

    /// <summary>
    /// Builds and persists an Experience from the event and decision.
    /// The experience tells the agent: here's what happened, here's my
    /// suggested classification, category, and tags.
    /// </summary>
    private async Task<ExperienceDto?> CreateExperienceAsync(
        SystemEvent evt,
        TriageDecision decision,
        string createdBy,
        CancellationToken ct)
    {
        // Decision tags come first and the heartbeat tags are appended, so duplicates are not
        // removed.
        var tags = new List<string>(decision.Tags)
        {
            "source:heartbeat",
            $"urgency:{decision.Urgency}",
            $"event-source:{evt.Source}",
            $"event-type:{evt.EventType}",
        };

        var titleSource = !string.IsNullOrWhiteSpace(evt.EntityTitle)
            ? evt.EntityTitle!
            : $"{evt.Source}: {evt.EventType}";
        // Caps the title at 200 characters: a 250-char title keeps 197 chars plus "..." for
        // exactly 200.
        var title = titleSource.Length > 200
            ? string.Concat(titleSource.AsSpan(0, 197), "...")
            : titleSource;

        // A null summary stays null, since the null-conditional comparison is false and the slice
        // yields null + "..." which is "..."; so a null summary becomes "...".
        var narrative = decision.Summary?.Length <= 2000
            ? decision.Summary
            : decision.Summary?[..1997] + "...";

        // ---- Problem / Solution extraction ----
        // Build the experience's Problem and Solution fields from event data.
        // The Problem is what went wrong: prefer the event's explicit problem,
        // then the triage reason, then the raw summary.
        // The Solution is what should be done: prefer the event's explicit
        // solution outcome.
        var description = $"{evt.Source} {evt.EventType} ({decision.Tier})";
        var problemSource = !string.IsNullOrWhiteSpace(evt.EventProblem)
            ? evt.EventProblem!
            : !string.IsNullOrWhiteSpace(decision.Reason)
                ? decision.Reason!
                : evt.Summary ?? evt.RawPayload ?? $"{evt.Source}/{evt.EventType}";
        var problem = problemSource;

        // Vision/OCR enrichment. When the event carries attachment
        // URIs and an extractor is wired, extract text and append it to
        // the Problem field. This gives humans AND agents the ability to
        // search for text that was in a scanned document or image.
        if (_ocrExtractor is not null)
        {
            try
            {
                var ocrText = await _ocrExtractor.ExtractAsync(evt, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(ocrText))
                {
                    problem = $"{problem}\n\nOCR text from attachments:\n{ocrText}";
                }
            }
            catch (Exception ocrEx) when (ocrEx is not OperationCanceledException)
            {
                _logger.LogDebug(ocrEx,
                    "OCR extraction failed for event {EventId}; continuing without OCR text",
                    evt.Id);
            }
        }

        var solution = !string.IsNullOrWhiteSpace(evt.EventSolution)
            ? evt.EventSolution!
            : string.Empty;
        var outcomeBase = !string.IsNullOrWhiteSpace(evt.EventOutcome)
            ? evt.EventOutcome!
            : string.Empty;

        // NOTE: CreateExperienceRequest.Problem is capped at 2000 chars
        // (validated). OCR-extended Problem may exceed this — truncate to
        // avoid a validation failure dropping the experience entirely.
        if (problem.Length > 2000)
        {
            problem = problem[..1997] + "...";
        }

        var request = new CreateExperienceRequest
        {
            Title = title,
            Category = decision.Category,
            Description = description,
            Problem = problem,
            Outcome = outcomeBase,
            Solution = solution,
            EventNarrative = narrative,
            EntityKey = evt.EntityKey,
            Tags = tags,
            CreatedBy = createdBy,
            Attribution = new AgentAttributionDto
            {
                Agent = "heartbeat-triage",
                Role = "triage",
                Notes = $"Auto-classified as {decision.Tier} ({decision.Urgency})",
            },
        };

        // Experience commands are scoped services, so each call resolves them from a fresh scope
        // rather than holding them on this singleton-style executor.
        using var scope = _scopeFactory.CreateScope();
        var commands = scope.ServiceProvider.GetRequiredService<IExperienceCommands>();

        // A failed result returns null instead of throwing, so callers skip the notification but
        // carry on with the inbox steps.
        var result = await commands.CreateExperienceAsync(request, ct).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            _logger.LogDebug(
                "Created experience {ExperienceId} for event {EventId} (tier: {Tier})",
                result.Value!.Id, evt.Id, decision.Tier);
            return result.Value;
        }

        _logger.LogWarning(
            "Failed to create experience for event {EventId}: {Error}",
            evt.Id, result.Error);
        return null;
    }

    /// <summary>
    /// Publishes a real-time notification so the UI can alert the user.
    /// Uses IGateway&lt;FocusRealtimeEvent&gt; to push to connected clients.
    /// </summary>
    private async Task NotifyUserAsync(
        SystemEvent evt,
        TriageDecision decision,
        ExperienceDto experience,
        CancellationToken ct)
    {
        if (_realtimeGateway is null)
        {
            _logger.LogDebug(
                "No realtime gateway available, skipping notification for event {EventId}", evt.Id);
            return;
        }

        try
        {
            var payload = new
            {
                eventId = evt.Id,
                eventSource = evt.Source,
                summary = decision.Summary,
                urgency = decision.Urgency,
                experienceId = experience.Id,
            };

            var realtimeEvent = new FocusRealtimeEvent(
                Type: "heartbeat:note",
                FocusKey: "heartbeat",
                Payload: payload);

            await _realtimeGateway.RouteAsync(realtimeEvent, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex, "Failed to publish heartbeat notification for event {EventId}", evt.Id);
        }
    }

    /// <summary>
    /// Escalates by finding available agents with the right skill and
    /// dispatching them with a prompt. Falls back to experience creation.
    /// </summary>
    private async Task EscalateAsync(
        SystemEvent evt,
        TriageDecision decision,
        Guid? inboxItemId,
        CancellationToken ct)
    {
        // With no bridge, escalation degrades to the note behaviour: an experience plus a realtime
        // alert, created by "heartbeat-escalate".
        if (_bridgeGateway is null)
        {
            _logger.LogWarning(
                "No bridge gateway available for escalation of event {EventId}, creating experience",
                evt.Id);
            var exp = await CreateExperienceAsync(evt, decision, "heartbeat-escalate", ct).ConfigureAwait(false);
            if (exp is not null)
                await NotifyUserAsync(evt, decision, exp, ct).ConfigureAwait(false);
            return;
        }

        var role = decision.SuggestedRole;
        IReadOnlyList<AgentCard> agents;
        if (!string.IsNullOrWhiteSpace(role))
        {
            agents = await _agentRegistry.GetAvailableBySkillAsync(role, userId: null, ct).ConfigureAwait(false);
            // A role with no available agent widens to any available agent rather than failing the
            // escalation.
            if (agents.Count == 0)
            {
                _logger.LogInformation(
                    "No available agent with skill {Role} for event {EventId}; falling back to first-available",
                    role, evt.Id);
                agents = await _agentRegistry.GetAvailableAsync(userId: null, ct).ConfigureAwait(false);
            }
        }
        else
        {
            agents = await _agentRegistry.GetAvailableAsync(userId: null, ct).ConfigureAwait(false);
        }

        if (agents.Count > 0)
        {
            var settings = await CurrentOptionsAsync(ct).ConfigureAwait(false);
            // The configured escalation agent wins only if it is in the available list already
            // chosen above, so skill filtering still applies first.
            var agent = PreferNamed(agents, settings?.EscalationAgentId);
            var instruction = BuildEscalationInstruction(evt, decision, inboxItemId);

            // Attribute the escalation response to the originating tenant so
            // the watcher delivers it to exactly that tenant's binding
            // (tenant-routed MessageWatcher path). Falls back to the bare
            // "heartbeat" source when no tenantId is present.
            var escalationTenantId = evt.Metadata is not null &&
                evt.Metadata.TryGetValue("tenantId", out var escTid) &&
                !string.IsNullOrEmpty(escTid)
                    ? escTid
                    : null;
            // Tenant-specific reply sources let the reply be delivered to that tenant only; e.g.
            // tenant "t1" gives "heartbeat:t1".
            var replySource = escalationTenantId is not null ? $"heartbeat:{escalationTenantId}" : "heartbeat";

            try
            {
                await _bridgeGateway.SendPromptAsync(
                    agent.AgentId,
                    instruction,
                    focusKey: replySource,
                    requestId: $"heartbeat-{evt.Id}",
                    ct: ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "Escalated event {EventId} to agent {AgentId} (inbox {InboxId}): {Summary}",
                    evt.Id, agent.AgentId, inboxItemId, decision.Summary);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex, "Failed to dispatch escalation to agent {AgentId}, falling back to experience creation",
                    agent.AgentId);
                // Fall through to experience creation
                var exp = await CreateExperienceAsync(evt, decision, "heartbeat-escalate", ct).ConfigureAwait(false);
                if (exp is not null)
                    await NotifyUserAsync(evt, decision, exp, ct).ConfigureAwait(false);
            }
        }
        else
        {
            _logger.LogWarning(
                "No available agents for escalation of event {EventId}, creating high-priority experience",
                evt.Id);
            var exp = await CreateExperienceAsync(evt, decision, "heartbeat-escalate", ct).ConfigureAwait(false);
            if (exp is not null)
                await NotifyUserAsync(evt, decision, exp, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Optional LLM synthesis pass for <c>note</c>-tier events. Dispatches
    /// an informational prompt to an available agent asking it to
    /// (a) synthesize what happened and (b) decide what to do — or
    /// explicitly say "nothing, I understand". When agents act, they do
    /// so via the inbox item's <c>availableOperations</c>; the agent
    /// invokes <c>POST /api/inbox/{id}/execute-operation</c> with the
    /// matching <c>operationId</c>.
    ///
    /// Gated by the SynthesizeNotes triage setting. When the
    /// flag is off this method returns immediately.
    /// </summary>
    private async Task SynthesizeNoteAsync(
        SystemEvent evt,
        TriageDecision decision,
        Guid? inboxItemId,
        CancellationToken ct)
    {
        // Runtime switch (falls back to the boot value when the runtime is not wired).
        var settings = await CurrentOptionsAsync(ct).ConfigureAwait(false);
        // The runtime setting overrides the boot value; the boot flag applies only when runtime
        // options are unavailable.
        if (!(settings?.SynthesizeNotes ?? _bootSynthesizeNotes) ||
            _bridgeGateway is null)
        {
            return;
        }

        // Pull tenantId from event metadata; without a tenant the
        // operations probe would target no one, so skip cleanly rather
        // than producing a noisy dispatch.
        string? tenantId = evt.Metadata is not null &&
            evt.Metadata.TryGetValue("tenantId", out var t) &&
            !string.IsNullOrEmpty(t) ? t : null;

        if (tenantId is null)
        {
            _logger.LogDebug(
                "Note synthesis: event {EventId} has no tenantId — skipping",
                evt.Id);
            return;
        }

        IReadOnlyList<AgentCard> agents;
        try
        {
            agents = await _agentRegistry
                .GetAvailableAsync(userId: null, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Note synthesis: agent lookup failed for {EventId}", evt.Id);
            return;
        }

        if (agents.Count == 0)
        {
            _logger.LogDebug(
                "Note synthesis: no available agent for {EventId} — skipping",
                evt.Id);
            return;
        }

        var agent = PreferNamed(agents, settings?.SynthesisAgentId);
        var source = $"heartbeat:{tenantId}";
        var replyTo = string.IsNullOrWhiteSpace(settings?.SynthesisReplyTo)
            ? null
            : settings!.SynthesisReplyTo!.Trim();

        try
        {
            await _bridgeGateway.SendPromptAsync(
                agent.AgentId,
                BuildNoteSynthesisInstruction(evt, decision, inboxItemId),
                source,
                requestId: $"heartbeat-note-{evt.Id}",
                replyTo,
                ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Heartbeat note → synthesis dispatched to agent {AgentId} (event {EventId}, tenant {Tenant})",
                agent.AgentId, evt.Id, tenantId);
        }
        catch (Exception ex)
        {
            // Synthesis is best-effort. The underlying event has already
            // been recorded as an experience + inbox row; failure here is
            // not fatal.
            _logger.LogWarning(ex,
                "Note synthesis dispatch failed for {EventId} (best-effort)", evt.Id);
        }
    }

    private static string BuildNoteSynthesisInstruction(
        SystemEvent evt, TriageDecision decision, Guid? inboxItemId)
    {
        var metaSummary = evt.Metadata is null || evt.Metadata.Count == 0
            ? "none"
            : string.Join(", ", evt.Metadata.Select(kv => $"{kv.Key}={kv.Value}"));

        // The execute-operation hint is only included when an inbox row exists to act on.
        var inboxHandle = inboxItemId.HasValue
            ? $"\nInbox handle: {inboxItemId.Value}\n" +
              "  → only if you find something genuinely urgent, act via\n" +
              $"    POST /api/inbox/{inboxItemId.Value}/execute-operation; otherwise just synthesize."
            : "";

        return
            $"[Heartbeat Note — synthesis only]\n" +
            $"Source: {evt.Source} | Type: {evt.EventType}\n" +
            $"Summary: {evt.Summary ?? "N/A"}\n" +
            $"Urgency: {decision.Urgency}\n" +
            $"Category: {decision.Category}\n" +
            $"Reason: {decision.Reason ?? "N/A"}\n" +
            $"Metadata: {metaSummary}" +
            inboxHandle +
            "\n\n" +
            "Summarize what happened and what it implies in 2-3 sentences. This is a\n" +
            "low-urgency note — do NOT take action unless something is genuinely\n" +
            "urgent; just synthesize.";
    }

    /// <summary>
    /// Emits one inbox row for a triage event so the user has a per-item
    /// surface. The row's
    /// <c>ContentJson</c> carries a structured envelope of the original
    /// event for the drilldown UI; the <c>Title</c> and
    /// <c>Summary</c> are human-readable; tags include the tier and
    /// urgency for filter queries.
    ///
    /// Returns the new inbox row's id so escalations can stamp it onto
    /// the dispatched agent prompt (so the agent can PATCH the row in
    /// place rather than needing a second round-trip).
    ///
    /// Metadata-no-tenant: logs and skips. Producer-not-registered: no-op.
    /// </summary>
    private async Task<Guid?> EmitInboxRowAsync(
        SystemEvent evt,
        TriageDecision decision,
        string? experienceId,
        CancellationToken ct)
    {
        // Without a tenant there is no health aggregate to key into, so the inbox step is skipped
        // and null returned.
        if (evt.Metadata is null ||
            !evt.Metadata.TryGetValue("tenantId", out var tenantId) ||
            string.IsNullOrEmpty(tenantId))
        {
            _logger.LogDebug(
                "Heartbeat {Tier} for {EventId} has no tenantId — skipping inbox emit",
                decision.Tier, evt.Id);
            return null;
        }

        using var scope = _scopeFactory.CreateScope();
        // Inbox model: every row is under an aggregate key. Heartbeat
        // maintains ONE system-health aggregate per tenant — the row a
        // human looks at to ask "what's running right now?" — and the
        // individual triage events become its append-only child events
        // (history). Keying every event to its own aggregate turned the
        // inbox into a flat event stream; this is the change that makes
        // it an aggregate-rooted one.
        var aggregates = scope.ServiceProvider.GetService<IInboxAggregateStore>();
        var producer = scope.ServiceProvider.GetService<IInboxProducer>();
        // The producer is only checked for presence; both services must be registered for the
        // inbox to be treated as available.
        if (aggregates is null || producer is null)
        {
            _logger.LogDebug("No IInboxAggregateStore/IInboxProducer registered — skipping heartbeat inbox emit");
            return null;
        }

        var summary = string.IsNullOrWhiteSpace(decision.Reason)
            ? decision.Summary
            : $"{decision.Summary} — {decision.Reason}";

        // One health aggregate per tenant, e.g. tenant "t1" always uses "heartbeat:health:t1", so
        // all pulses gather under one row.
        var aggregateKey = $"heartbeat:health:{tenantId}";

        // Head = the current state of system health (derived from the
        // latest pulse). Each pulse refreshes the head's snapshot;
        // escalations also raise their own head (see EmitEscalationHeadAsync).
        var snapshot = new RemoteSnapshot
        {
            Title = $"[Heartbeat] System pulse — latest: {decision.Tier} ({decision.Urgency})",
            Summary = summary,
            ContentJson = null,
            Source = "heartbeat",
            Priority = MapPriority(decision.Urgency),
            Tags = new[] { "heartbeat", $"tier:{decision.Tier}", $"urgency:{decision.Urgency}" },
            UserId = null,
            Tier = decision.Tier,
        };

        try
        {
            // GetOrCreate seeds a new head with this snapshot, then UpdateSnapshot refreshes an
            // existing head so it always shows the latest pulse.
            var aggregate = await aggregates
                .GetOrCreateAsync(tenantId, aggregateKey, _ => Task.FromResult(snapshot), ct)
                .ConfigureAwait(false);
            await aggregates
                .UpdateSnapshotAsync(tenantId, aggregateKey, snapshot, ct)
                .ConfigureAwait(false);

            // The triage detail rides the child event (history), so the
            // head stays a stable, scannable health row.
            var eventDraft = new InboxItemDraft
            {
                Title = $"{decision.Tier} ({decision.Urgency}): {decision.Summary}",
                Summary = summary,
                ContentType = string.Equals(decision.Tier, "escalate", StringComparison.OrdinalIgnoreCase)
                    ? "heartbeat.event.escalated"
                    : "heartbeat.event.triage",
                ContentJson = JsonSerializer.Serialize(new
                {
                    heartbeatEventId = evt.Id,
                    sourceSystem = evt.Source,
                    eventType = evt.EventType,
                    entityKey = evt.EntityKey,
                    entityTitle = evt.EntityTitle,
                    rawPayload = evt.RawPayload,
                }),
                Source = "heartbeat",
                SourceId = evt.Id,
                Category = string.IsNullOrEmpty(decision.Category) ? "triage" : decision.Category,
                Priority = MapPriority(decision.Urgency),
                Tags = BuildTags(evt, decision, experienceId),
            };

            // Each triage event becomes an append-only child of the health head; the child id is
            // only logged.
            var childId = await aggregates
                .AttachEventAsync(tenantId, aggregateKey, eventDraft, ct)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Heartbeat {Tier} → aggregate {Key} (row {Aggregate}) + child {Child} (event {EventId}, tenant {Tenant})",
                decision.Tier, aggregateKey, aggregate.Id, childId, evt.Id, tenantId);

            // Returns the aggregate head id, not the child id, so the handle points at the
            // tenant's health row.
            return aggregate.Id;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to attach heartbeat triage event {EventId} to aggregate",
                evt.Id);
            return null;
        }
    }

    /// <summary>
    /// Raises a distinct escalation HEAD for an escalated event — its own
    /// aggregate, so the unanswered escalation is top-level in the inbox.
    /// The triage detail of the event still lands as a child of the
    /// heartbeat-health aggregate; the agent's answer is this
    /// aggregate's first human action.
    ///
    /// Best-effort: a failure here must never break the escalation
    /// dispatch after it (the heartbeat-health child already landed).
    /// </summary>
    private async Task<Guid?> EmitEscalationHeadAsync(
        SystemEvent evt,
        TriageDecision decision,
        CancellationToken ct)
    {
        if (evt.Metadata is null ||
            !evt.Metadata.TryGetValue("tenantId", out var tenantId) ||
            string.IsNullOrEmpty(tenantId))
        {
            return null;
        }

        using var scope = _scopeFactory.CreateScope();
        var aggregates = scope.ServiceProvider.GetService<IInboxAggregateStore>();
        var producer = scope.ServiceProvider.GetService<IInboxProducer>();
        if (aggregates is null || producer is null)
            return null;

        // Per-event key, NOT per source/type: two distinct unanswered
        // escalations must stay two heads (a type-level key would
        // re-attach by refreshing the oldest row and never mount the
        // second). Recurrence of the exact same event collapses into
        // one head — the event id is unique per occurrence.
        var aggregateKey = $"heartbeat:escalation:{evt.Id}";

        try
        {
            // Only the create factory sets the snapshot; if the head already exists it is returned
            // unchanged, with no refresh.
            var aggregate = await aggregates.GetOrCreateAsync(tenantId, aggregateKey, _ =>
                    Task.FromResult(new RemoteSnapshot
                    {
                        Title = $"[Heartbeat] {decision.Summary}",
                        Summary = string.IsNullOrWhiteSpace(decision.Reason) ? null : decision.Reason,
                        Source = "heartbeat",
                        Priority = MapPriority(decision.Urgency),
                        Tags = new[] { "heartbeat", "tier:escalate", $"urgency:{decision.Urgency}" },
                        UserId = null,
                        Tier = null,
                        ContentJson = JsonDocument.Parse(JsonSerializer.Serialize(new
                        {
                            heartbeatEventId = evt.Id,
                            sourceSystem = evt.Source,
                            eventType = evt.EventType,
                            entityKey = evt.EntityKey,
                            entityTitle = evt.EntityTitle,
                            urgency = decision.Urgency,
                            reason = decision.Reason,
                        })),
                    }),
                ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Heartbeat escalation → row {Row} ({Key}) for event {EventId} (tenant {Tenant})",
                aggregate.Id, aggregateKey, evt.Id, tenantId);

            return aggregate.Id;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not raise an escalation row for event {EventId}; the archive child still holds it",
                evt.Id);
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive; null or any unrecognised urgency maps to "medium".
    /// </summary>
    private static string MapPriority(string? urgency) => urgency?.ToLowerInvariant() switch
    {
        "high" or "critical" => "high",
        "low" => "low",
        _ => "medium",
    };

    private static string[] BuildTags(SystemEvent evt, TriageDecision decision, string? experienceId)
    {
        // The capacity parses as Count ?? (0 + 4), so with non-null tags it is exactly Count and
        // the list grows on the first adds; it only affects allocation, never the tag contents.
        var tags = new List<string>(decision.Tags?.Count ?? 0 + 4)
        {
            $"tier:{decision.Tier}",
            $"urgency:{decision.Urgency}",
            $"src:{evt.Source}",
        };
        // The experience tag is added only on the note path, where an experience id exists.
        if (!string.IsNullOrEmpty(experienceId))
            tags.Add($"experience:{experienceId}");
        if (decision.Tags?.Count > 0)
            tags.AddRange(decision.Tags);
        return tags.ToArray();
    }

    private async Task RecordSilentAsync(
        SystemEvent evt,
        TriageDecision decision,
        CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var silentLog = scope.ServiceProvider.GetService<ISilentEventLog>();
        if (silentLog is null) return;

        // Silent events without a tenant still get an audit row, under the "__system__" bucket.
        var tenantId = evt.Metadata is not null && evt.Metadata.TryGetValue("tenantId", out var t) && !string.IsNullOrEmpty(t)
            ? t
            : "__system__";

        try
        {
            // The audit write is best-effort; a missing log service or a failed write drops the
            // row silently.
            await silentLog.WriteAsync(new SilentEventRecord
            {
                TenantId = tenantId,
                Source = evt.Source,
                EventType = evt.EventType,
                Summary = evt.Summary,
                Urgency = decision.Urgency,
                Category = decision.Category,
                Reason = decision.Reason,
                ClassifiedAt = DateTime.UtcNow,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Silent-event audit write failed for {EventId} (non-fatal)", evt.Id);
        }
    }

    /// <summary>
    /// Builds a human-readable prompt that tells the agent what was escalated
    /// and what to investigate.
    /// </summary>
    private static string BuildEscalationInstruction(
        SystemEvent evt,
        TriageDecision decision,
        Guid? inboxItemId)
    {
        // Every metadata pair, including tenantId, is copied into the prompt text as key=value.
        var metaSummary = evt.Metadata is null || evt.Metadata.Count == 0
            ? "none"
            : string.Join(", ", evt.Metadata.Select(kv => $"{kv.Key}={kv.Value}"));

        var inboxHandle = inboxItemId.HasValue
            ? $"\nInbox handle: {inboxItemId.Value}\n" +
              $"  → POST /api/inbox/{inboxItemId.Value}/execute-operation runs the\n" +
              "    plugin operation the webhook handler suggested\n" +
              "    (when one is set). Use it to act on this row\n" +
              "    transactionally instead of issuing free-form\n" +
              "    plugin calls."
            : "";

        return
            $"[Heartbeat Escalation]\n" +
            $"Source: {evt.Source} | Type: {evt.EventType}\n" +
            $"Summary: {evt.Summary ?? "N/A"}\n" +
            $"Urgency: {decision.Urgency}\n" +
            $"Category: {decision.Category}\n" +
            $"Reason: {decision.Reason ?? "N/A"}\n" +
            $"Metadata: {metaSummary}" +
            inboxHandle +
            "\n\n" +
            "Please investigate and take appropriate action.";
    }
}
