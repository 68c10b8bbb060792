/*
 * Triages each incoming system event: it reads the effective settings from the runtime, picks
 * either the fixed rules or a model classifier, records metrics and a log line, hands the decision
 * to the action executor, then lets memory-writing enrichers record the outcome. The model path
 * takes a state snapshot and runs all enrichers concurrently, folding their non-empty text into
 * one user message after a fixed system prompt. Failures other than cancellation are logged and
 * swallowed, so one bad event ends only its own triage.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Dispatch;
using ValraVan.AI.Embeddings;
using ValraVan.Application.Heartbeat.Models;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Heartbeat;

public sealed class SystemEventTriageHandler : IEventHandler<SystemEvent>
{
    /// <summary>
    /// Prompt sizes, for managing token cost as enrichers accumulate. Token counts are
    /// model-specific (cl100k, Qwen's tokenizer, etc. all differ), so this is the
    /// model-independent proxy — compare across time on the same model. ~4 chars/token
    /// for English; code and JSON blobs tokenize denser.
    /// </summary>
    private static readonly Meter Meter = new("ValraVan.Heartbeat.Triage", "1.0.0");
    /// <summary>
    /// Records the summed length of both messages, tagged by source and by how many enrichers
    /// contributed text; events on the rules path record nothing here.
    /// </summary>
    private static readonly Histogram<int> PromptCharsHistogram =
        Meter.CreateHistogram<int>(
            "valravan.heartbeat.triage.prompt_chars",
            unit: "char",
            description: "User-message size sent to the triage classifier (proxy for tokens; ~4 chars/token for Latin).");
    private static readonly Histogram<double> TriageDurationHistogram =
        Meter.CreateHistogram<double>(
            "valravan.heartbeat.triage.duration_ms",
            unit: "ms",
            description: "End-to-end triage time including enrichers and the chat call.");
    private static readonly Counter<long> TriageOutcomeCounter =
        Meter.CreateCounter<long>(
            "valravan.heartbeat.triage.outcomes",
            description: "Count of triage decisions, tagged by tier and source.");

    private readonly ITriageChatClient _chat;
    private readonly ISystemStateAggregator _stateAggregator;
    private readonly ITriageActionExecutor _actionExecutor;
    private readonly IEnumerable<IEventEnricher> _enrichers;
    private readonly IHeartbeatTriageRuntime _runtime;
    private readonly ILogger<SystemEventTriageHandler> _logger;

    public SystemEventTriageHandler(
        ITriageChatClient chat,
        ISystemStateAggregator stateAggregator,
        ITriageActionExecutor actionExecutor,
        IEnumerable<IEventEnricher> enrichers,
        IHeartbeatTriageRuntime runtime,
        ILogger<SystemEventTriageHandler> logger)
    {
        _chat = chat;
        _stateAggregator = stateAggregator;
        _actionExecutor = actionExecutor;
        _enrichers = enrichers;
        _runtime = runtime;
        _logger = logger;
    }

    public async Task HandleAsync(SystemEvent evt, CancellationToken ct)
    {
        // The stopwatch covers the settings lookup, enrichment and the chat call, and it stops
        // before the action executor and the memory writes run.
        var sw = Stopwatch.StartNew();
        try
        {
            var effective = await _runtime.GetAsync(ct).ConfigureAwait(false);

            // Off: settings can flip live, so this is the instant-off check.
            if (!effective.Options.Enabled) return;

            // Both stay zero on the rules path, so the log line reports zero enrichers and zero
            // prompt chars there.
            var enricherCount = 0;
            var promptChars = 0;

            // Rules path: no model at all — when the classifier isn't wired, or when the
            // event isn't one a model should ever see (any scope other than "all" excludes
            // the entity-less flood: cron heartbeats, CI start pings, hook firehoses).
            var skipModel = !string.Equals(effective.Options.ModelScope, "all", StringComparison.OrdinalIgnoreCase)
                            && string.IsNullOrWhiteSpace(evt.EntityKey);

            TriageDecision? decision;
            // The rules decide when the classifier is not configured or when skipModel holds; with
            // any scope other than "all", a blank entity key goes to the rules, while scope "all"
            // sends even keyless events to a configured model.
            if (!effective.ClassifierConfigured || skipModel)
            {
                decision = RulesTriage.Classify(evt);
            }
            else
            {
                // Gather system state, then run the enrichers in parallel.
                var state = await _stateAggregator.GetSnapshotAsync(ct).ConfigureAwait(false);

                // ToList starts every enricher before anything is awaited, so they run
                // concurrently; RunEnricherAsync turns failures into null, which the filter below
                // drops, so one failed enricher neither aborts the triage nor leaves an empty
                // block in the prompt.
                var enrichmentTasks = _enrichers.Select(e => RunEnricherAsync(e, evt, ct)).ToList();
                // With no enrichers registered, WhenAll is skipped and an empty array is used.
                var enrichments = enrichmentTasks.Count > 0
                    ? (await Task.WhenAll(enrichmentTasks).ConfigureAwait(false))
                        .Where(s => !string.IsNullOrEmpty(s))
                        .Select(s => s!)
                        .ToArray()
                    : Array.Empty<string>();

                enricherCount = enrichments.Length;

                var request = BuildTriageRequest(evt, state, enrichments, effective.Options);
                // A message with null content counts as zero characters.
                promptChars = request.Messages.Sum(m => m.Content?.Length ?? 0);
                PromptCharsHistogram.Record(
                    promptChars,
                    new KeyValuePair<string, object?>("source", evt.Source ?? "unknown"),
                    new KeyValuePair<string, object?>("enrichers", enrichments.Length));

                decision = await _chat
                    .ChatStructuredAsync<TriageDecision>(request, ct)
                    .ConfigureAwait(false);

                // When the chat client returns null, the event is treated as silent, with the
                // event summary or a placeholder as its summary, so a missing reply never
                // escalates.
                if (decision is null)
                {
                    decision = new TriageDecision
                    {
                        Tier = "silent",
                        Summary = evt.Summary ?? "Unclassified event"
                    };
                }
            }

            sw.Stop();

            // Observability: every triage tagged by tier so dashboards can see
            // the silence rate, escalation rate, and end-to-end latency per source.
            TriageDurationHistogram.Record(
                sw.Elapsed.TotalMilliseconds,
                new KeyValuePair<string, object?>("source", evt.Source ?? "unknown"),
                new KeyValuePair<string, object?>("tier", decision.Tier ?? "unknown"));
            // Null sources and tiers are tagged "unknown", so the counter and the histogram never
            // carry a null tag value.
            TriageOutcomeCounter.Add(
                1,
                new KeyValuePair<string, object?>("source", evt.Source ?? "unknown"),
                new KeyValuePair<string, object?>("tier", decision.Tier ?? "unknown"));

            _logger.LogInformation(
                "Triage: {Tier} | {Summary} | {Urgency} ({ElapsedMs}ms, +{Enrichers} enrichers, {PromptChars} prompt chars)",
                decision.Tier,
                decision.Summary,
                decision.Urgency,
                sw.ElapsedMilliseconds,
                enricherCount,
                promptChars);

            // Act on the decision.
            await _actionExecutor.ExecuteAsync(evt, decision, ct).ConfigureAwait(false);

            // Each enricher gets a chance to persist what it knows. Best-effort: a failed
            // memory write must never undermine the triage action that already happened.
            foreach (var enricher in _enrichers)
            {
                // Only enrichers that also implement IEventMemoryWriter record anything; they run
                // one after another, after the action, and receive the tier rather than the full
                // decision.
                if (enricher is not IEventMemoryWriter memoryWriter) continue;
                try
                {
                    await memoryWriter.RecordAsync(evt, decision.Tier ?? "unknown", ct)
                        .ConfigureAwait(false);
                }
                catch (Exception memEx)
                {
                    _logger.LogDebug(memEx, "Memory record from enricher {Enricher} failed", enricher.Name);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation propagate to the caller; every other failure, including
            // one from the action executor, ends here as an error log.
            _logger.LogError(ex, "Triage failed for event {EventId} from {Source}", evt.Id, evt.Source);
        }
    }

    /// <summary>
    /// Wraps one enricher so that a failure becomes a debug log and a null result, which
    /// HandleAsync filters out; cancellation still propagates through WhenAll and then leaves
    /// HandleAsync uncaught.
    /// </summary>
    private async Task<string?> RunEnricherAsync(IEventEnricher enricher, SystemEvent evt, CancellationToken ct)
    {
        try
        {
            return await enricher.EnrichAsync(evt, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Enricher {Enricher} failed for event {EventId}", enricher.Name, evt.Id);
            return null;
        }
    }

    /// <summary>
    /// Sent unchanged as the system message of every model request; its tier and urgency words
    /// match the strings RulesTriage emits, so both paths give the executor the same vocabulary.
    /// </summary>
    private const string TriageSystemPrompt =
        """
        You are a triage system. Classify each event into exactly ONE tier.

        Respond with JSON only. Pick ONE value for "tier" and ONE for "urgency":
        {"tier":"silent","tags":["tag1"],"category":"ops","summary":"one sentence","urgency":"low","reason":"why this tier","suggested_role":"debug"}

        Tier values (pick exactly one):
          "silent"   — routine, informational, no user attention needed
          "note"     — worth recording, may be useful later
          "escalate" — complex, time-sensitive, requires reasoning or action

        Urgency values (pick exactly one): "low", "medium", "high"

        Rules:
        - Health checks, heartbeat pulses, routine status → silent
        - Meeting notes, PR merges, task completions → note
        - Security alerts, license expiry, breaking changes, outages → escalate
        - When unsure, prefer note over escalate

        For "escalate" only, you MAY add a short freeform "suggested_role"
        describing what kind of agent best fits the work — e.g. "debug",
        "sre", "security", "code-review", "incident". One word, lowercase,
        no punctuation. Omit (null) when unsure or for silent/note tiers.
        Matched against agent skills; missing skills fall back gracefully.
        """;

    private static ChatRequest BuildTriageRequest(
        SystemEvent evt,
        SystemStateSnapshot state,
        string[] enrichments,
        HeartbeatTriageOptions options)
    {
        // Metadata becomes comma-separated key=value pairs; for example, repo=api and branch=main
        // give "repo=api, branch=main", and null or empty metadata reads "none".
        var metadata = evt.Metadata is { Count: > 0 }
            ? string.Join(", ", evt.Metadata.Select(kv => $"{kv.Key}={kv.Value}"))
            : "none";

        // Each enrichment becomes its own paragraph after the System line, separated by blank
        // lines; with no enrichments, nothing is appended.
        var enrichmentText = enrichments.Length > 0
            ? $"\n\n{string.Join("\n\n", enrichments)}"
            : string.Empty;

        var userMessage =
            $"""
            Event: {evt.Source} | {evt.EventType}
            Summary: {evt.Summary ?? "N/A"}
            Metadata: {metadata}
            System: {state.ToContextString()}{enrichmentText}
            """;

        // Model, temperature and token limit come from the live settings, so a saved override
        // changes them on the next uncached read; the JSON format and the lack of streaming are
        // fixed.
        return new ChatRequest
        {
            Model = options.ChatModel,
            Format = "json",
            Stream = false,
            Options = new ChatOptions
            {
                Temperature = options.Temperature,
                NumPredict = options.MaxTokens
            },
            Messages =
            [
                new ChatMessage { Role = "system", Content = TriageSystemPrompt },
                new ChatMessage { Role = "user", Content = userMessage }
            ]
        };
    }
}
