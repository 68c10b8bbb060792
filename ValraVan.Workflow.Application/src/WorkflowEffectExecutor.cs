using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using Microsoft.Extensions.Logging;
namespace ValraVan.Workflow.Application
{
    /// <summary>
    /// Executes a single declared <see cref="WorkflowEffect"/> (ADR-014): an entity state change,
    /// a plugin operation, a webhook dispatch, or a set-field (<c>$status</c> / <c>$field:&lt;n&gt;</c>)
    /// - each idempotency-gated (<c>{transitionId}:{effectId}[:t-&lt;traversal&gt;]</c>), entity/event-context-token-resolved
    /// and orphan-checked. Post-ADR-016 the status-adapter change does not itself persist: the host owns
    /// the single per-message <c>saveChanges</c> (entity patch + transaction_log row) via
    /// <c>IEntityStatusAdapter.SaveChangesAsync</c> - <see cref="IEntityStatusAdapter.ApplyStateChangeAsync"/>
    /// mutates in memory.
    /// </summary>
    public sealed class WorkflowEffectExecutor
    {
        /// <summary>Covers redelivery / an outbox re-poll; expired markers are purged by the host retention task.</summary>
        public static TimeSpan IdempotencyTtl { get; } = TimeSpan.FromDays(30);

        public const string AdapterUnknown = "ADAPTER_UNKNOWN";
        public const string SetFieldNoField = "SETFIELD_NO_FIELD";
        public const string WebhookNoUrl = "WEBHOOK_NO_URL";
        public const string WebhookFailed = "WEBHOOK_FAILED";
        public const string ActionOrphaned = "ACTION_ORPHANED";
        public const string WebhookUnavailable = "WEBHOOK_UNAVAILABLE";

        private readonly IWorkflowOperationInvoker _invoker;
        private readonly IEntityStatusAdapterRegistry _adapters;
        private readonly IEffectActionResolver _actionResolver;
        private readonly IWebhookSender? _webhooks;
        private readonly IWorkflowOperationIdempotencyStore? _idempotency;
        private readonly ILogger<WorkflowEffectExecutor>? _logger;

        /// <param name="webhooks">The host's <see cref="IWebhookSender"/> (<c>ValraVan.Command.Http.SsrfSafeWebhookSender</c>
        /// on the data plane, ADR-012), or <c>null</c> when no sender is composed — a webhook effect then fails
        /// <see cref="WebhookUnavailable"/>.</param>
        public WorkflowEffectExecutor(
            IWorkflowOperationInvoker invoker,
            IEntityStatusAdapterRegistry adapters,
            IEffectActionResolver actionResolver,
            IWebhookSender? webhooks = null,
            IWorkflowOperationIdempotencyStore? idempotency = null,
            ILogger<WorkflowEffectExecutor>? logger = null)
        {
            _invoker = invoker;
            _adapters = adapters;
            _actionResolver = actionResolver;
            _webhooks = webhooks;
            _idempotency = idempotency;
            _logger = logger;
        }

        /// <param name="entity">The entity the declaring transition acted on (resolved from the triggering event via the
        /// vocabulary) - provides the status adapter, the <c>$entityType</c> scope for plugin operations and the
        /// source for <c>$entity.*</c> effect-parameter tokens.</param>
        /// <param name="statusValue">The <c>target</c> of a <see cref="WorkflowEffectKind.StatusProjection"/> effect. Ignored for
        /// all other effects, whose behaviour comes from their resolved action and their parameters.</param>
        /// <param name="idempotencyKey">The effect's deterministic <c>{transitionId}:{effectId}</c> marker, or
        /// <see langword="null"/> to skip the at-most-once gate (no store composed, or a test).</param>
        /// <param name="correlationId">The envelope correlation on the message data plane (ADR-011 §3) - makes a
        /// webhook effect's outbound HTTP row traceable to the triggering event; <see langword="null"/> for the
        /// run-initiated API path (no correlation exists there).</param>
        /// <param name="eventContext">The triggering event's flattened context (e.g. <c>batchId</c>) - its
        /// <c>$event.&lt;key&gt;</c> tokens resolve in <b>effect parameters</b> AFTER the entity pass, so an
        /// effect can carry event data a plugin/webhook needs. <see langword="null"/> on the API path (no event).</param>
        public async Task<EffectOutcome> ExecuteAsync(
            WorkflowEffect effect,
            EntityRef entity,
            string? idempotencyKey,
            string? statusValue,
            WorkflowOperationScope scope,
            string? correlationId,
            CancellationToken ct,
            IReadOnlyDictionary<string, string>? eventContext = null)
        {
            ArgumentNullException.ThrowIfNull(effect);

            JsonDocument? pluginOpPayload = null;

            // $entity.* tokens resolved up front so any kind (operation parameters, webhook url/method/body,
            // entity-kind adapter keys) sees the same payload, then $event.* against the event context — after
            // the entity pass, so a value that happens to contain `$event.` syntax can never be entity-resolved
            IReadOnlyDictionary<string, string> parameters = EntityTokens.Resolve(effect.Parameters, entity);
            // Event tokens are resolved only when a context is supplied. On the API path any
            // $event.* text stays literal in the parameters.
            if (eventContext is not null)
                parameters = EventContextTokens.Resolve(parameters, eventContext);

            // action-id-keyed dispatch (ADR-014) needs the action catalog; entity (status) effects
            // do not reference an action at all (OOP model: the declaration IS the definition) - no resolution
            var resolution = effect.Kind == WorkflowEffectKind.StatusProjection ? null : _actionResolver.Resolve(effect.ActionId);
            if (resolution is not null && !resolution.Found) // orphan effect - warn/fail per policy, never silent
            {
                // Orphan handling runs before the idempotency claim, so a dropped or failed orphan
                // never writes a marker and never needs a release.
                if (effect.OrphanPolicy == WorkflowOrphanPolicy.Drop)
                {
                    _logger?.LogWarning("Process effect {EffectId} action {ActionId} is orphaned; dropped per OrphanPolicy.Drop.", effect.Id, effect.ActionId);
                    // A dropped orphan reports success with the skipped flag, the same shape as an
                    // idempotent replay, so the process continues past it.
                    return new EffectOutcome(true, true);
                }
                return new EffectOutcome(false, false, ActionOrphaned, $"Effect '{effect.Id}' action '{effect.ActionId}' does not resolve in the action catalog.");
            }

            // at-most-once gate: redelivery / an outbox re-poll of the same effect id must not apply twice.
            // Claimed BEFORE the side effect; the key is released again on failure (the effect retries and
            // a half-applied effect re-applies too - idempotent by construction) and after the configured
            // TTL. Only CLAIMED keys get released - a failed claim must never delete a sibling's live
            // marker (adversarial-review fix).
            if (_idempotency is not null && idempotencyKey is not null)
            {
                // A false claim means another delivery already holds or completed this key. It
                // counts as success and is marked skipped, and nothing is released, so that
                // holder's marker stays in place.
                if (!await _idempotency.TryClaimAsync(idempotencyKey, IdempotencyTtl, ct).ConfigureAwait(false))
                    return new EffectOutcome(true, true); // already applied -> quietly skipped (idempotent replay)
            }

            try
            {
                if (effect.Kind == WorkflowEffectKind.StatusProjection)
                {
                    var statusAdapter = _adapters.Get(entity.AdapterKey);
                    if (statusAdapter is null)
                    {
                        // Every early failure releases the marker before returning, so the next
                        // delivery can claim the key and retry instead of seeing a replay.
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        return new EffectOutcome(false, false, AdapterUnknown, $"No status adapter registered for key '{entity.AdapterKey}'.");
                    }
                    // A null statusValue writes nothing but still ends as a success and keeps the
                    // claimed marker, so a replay of the same key stays a no-op.
                    if (statusValue is not null)
                        await statusAdapter.ApplyStateChangeAsync(entity, statusValue!, ct).ConfigureAwait(false);
                    // a typed Entity effect owns a null statusValue as its "no status write" intent,
                    // so every status write is explicit.
                }
                else if (resolution!.Dispatch == EffectDispatch.SetField)
                {
                    // Set-field effects (ADR-014): 'field' + 'value' parameters, dispatched targets are the
                    // reserved $status pseudo-field or an $field:<n> scalar. String parameters only.
                    parameters.TryGetValue("field", out var field);
                    // Whitespace-only counts as absent. The failure is reported before the adapter
                    // lookup, so a missing field is reported even when the adapter key is also
                    // unknown.
                    if (string.IsNullOrWhiteSpace(field))
                    {
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        return new EffectOutcome(false, false, SetFieldNoField, $"Set-field effect '{effect.Id}' has no 'field' parameter.");
                    }
                    var fieldAdapter = _adapters.Get(entity.AdapterKey);
                    if (fieldAdapter is null)
                    {
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        return new EffectOutcome(false, false, AdapterUnknown, $"No status adapter registered for key '{entity.AdapterKey}'.");
                    }
                    // A missing 'value' parameter passes null to the adapter; the field is still
                    // written, not skipped.
                    parameters.TryGetValue("value", out var value);
                    await fieldAdapter.SetFieldAsync(entity, field, value, ct).ConfigureAwait(false);
                }
                else if (resolution.Dispatch == EffectDispatch.Webhook)
                {
                    // A missing sender is checked before the url, so a host without webhook
                    // support reports WEBHOOK_UNAVAILABLE even for an effect that has no url.
                    if (_webhooks is null)
                    {
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        return new EffectOutcome(false, false, WebhookUnavailable, $"Webhook effect '{effect.Id}' cannot run: no IWebhookSender is composed on this host.");
                    }
                    if (!parameters.TryGetValue("url", out var url) || string.IsNullOrWhiteSpace(url))
                    {
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        return new EffectOutcome(false, false, WebhookNoUrl, $"Webhook effect '{effect.Id}' has no 'url' parameter.");
                    }
                    // method defaults to POST; every OTHER non-framework parameter becomes the JSON body,
                    // already entity-resolved above for every kind
                    var method = parameters.TryGetValue("method", out var m) && !string.IsNullOrWhiteSpace(m) ? m : "POST";
                    var bodyFields = parameters
                        .Where(kv => !string.Equals(kv.Key, "url", StringComparison.Ordinal) && !string.Equals(kv.Key, "method", StringComparison.Ordinal))
                        .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                    // With no parameters besides url and method, no body is sent at all (payload
                    // is null, not an empty JSON object). With url, method and batchId, the body
                    // is {"batchId":"…"}. Keys are compared ordinally, so "URL" or "Method" stay
                    // in the body.
                    var payload = bodyFields.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(bodyFields);
                    var webhookResult = await _webhooks.SendAsync(url, method, payload, correlationId, ct).ConfigureAwait(false);
                    if (!webhookResult.Success)
                    {
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        // The sender's own error text wins; without it, a status code such as 503
                        // becomes "HTTP 503"; with neither, the message is null.
                        return new EffectOutcome(false, false, WebhookFailed, webhookResult.Error ?? (webhookResult.StatusCode is { } c ? $"HTTP {c}" : null));
                    }
                }
                else
                {
                    // The whole resolved parameter map, including any $entity.* and $event.*
                    // substitutions, becomes the operation payload. An empty map sends null rather
                    // than an empty document.
                    var opPayload = parameters.Count == 0 ? null : System.Text.Json.JsonSerializer.SerializeToDocument(parameters);
                    var result = await _invoker.InvokeAsync(effect.PluginName, effect.OperationName, opPayload, scope, correlationId, ct).ConfigureAwait(false);
                    if (!result.Success)
                    {
                        await ReleaseAsync(idempotencyKey, ct).ConfigureAwait(false);
                        return new EffectOutcome(false, false, result.ErrorCode ?? "EFFECT_FAILED", result.ErrorMessage);
                    }
                    // Only the plugin branch carries a result payload out; state-change, set-field
                    // and webhook successes return it as null.
                    pluginOpPayload = result.ResultPayload;
                }

                return new EffectOutcome(true, false, null, null, pluginOpPayload);
            }
            catch (OperationCanceledException) { await ReleaseAsync(idempotencyKey, CancellationToken.None).ConfigureAwait(false); throw; }
            catch (Exception ex)
            {
                // even an unexpected throw must release the claimed marker (adversarial-review fix) -
                // a leaked claim causes a silent no-op retry of a never-applied effect for the whole TTL
                await ReleaseAsync(idempotencyKey, CancellationToken.None).ConfigureAwait(false);
                // Any other exception becomes an EFFECT_FAILED outcome rather than propagating, so
                // the caller sees the same result shape as a declared failure; the marker has
                // already been released by the line above.
                return new EffectOutcome(false, false, "EFFECT_FAILED", ex.Message);
            }
        }

        private async Task ReleaseAsync(string? key, CancellationToken ct)
        {
            // With no store or no key, nothing was claimed, so there is nothing to release; this
            // mirrors the condition on the claim.
            if (_idempotency is not null && key is not null)
                await _idempotency.ReleaseAsync(key, ct).ConfigureAwait(false);
        }
    }
}
