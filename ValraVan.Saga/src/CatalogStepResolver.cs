using System.Text.Json;
using System.Text.Json.Nodes;

using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

using Dispatch.IO.Saga;
using Microsoft.Extensions.Logging;

namespace ValraVan.Saga;

/// <summary>
/// Resolves a plan's <c>actionRef</c> to an invocable step. Plugin operations commit through the one
/// <see cref="IWorkflowOperationInvoker"/>; the set-field, webhook, status-projection and subprocess
/// primitives are routed by the kind on the <em>trusted</em> payload, never resolved as typed
/// <c>plugin:op</c> refs.
/// </summary>
/// <remarks>
/// <para>
/// A step's input is its declared, <c>{{parameter}}</c>-bound parameters, bound against the run
/// context's parameter values. An operation whose result carries a <c>requestId</c> and which the step
/// declares <em>suspends</em> for that correlation: the invoker delivers the step's correlation id, so
/// the operation's reply can name its request.
/// </para>
/// </remarks>
public sealed class CatalogStepResolver : ISagaStepResolver<SagaExecutionContext>
{
    private readonly IWorkflowOperationInvoker _invoker;
    private readonly IEntityStatusAdapterRegistry? _adapters;
    private readonly IWebhookSender? _webhooks;
    private readonly ISubprocessStarter? _subprocesses;
    private readonly ILogger<CatalogStepResolver>? _logger;

    /// <param name="invoker">The single atomic seam.</param>
    /// <param name="adapters">The <c>set-field</c> and status-projection targets.</param>
    /// <param name="webhooks">The webhook sender.</param>
    /// <param name="subprocesses">The subprocess starter.</param>
    public CatalogStepResolver(
        IWorkflowOperationInvoker invoker,
        IEntityStatusAdapterRegistry? adapters = null,
        IWebhookSender? webhooks = null,
        ISubprocessStarter? subprocesses = null,
        ILogger<CatalogStepResolver>? logger = null)
    {
        _invoker = invoker;
        _adapters = adapters;
        _webhooks = webhooks;
        _subprocesses = subprocesses;
        _logger = logger;
    }

    /// <summary>
    /// A new action is built on every call and holds no state of its own beyond the ref and the
    /// shared collaborators, so resolving the same ref twice yields independent actions.
    /// </summary>
    public ISagaStepAction<SagaExecutionContext> Resolve(string actionRef) =>
        new CatalogStepAction(actionRef, _invoker, _adapters, _webhooks, _subprocesses, _logger);

    private sealed class CatalogStepAction : ISagaStepAction<SagaExecutionContext>
    {
        private readonly string _actionRef;
        private readonly IWorkflowOperationInvoker _invoker;
        private readonly IEntityStatusAdapterRegistry? _adapters;
        private readonly IWebhookSender? _webhooks;
        private readonly ISubprocessStarter? _subprocesses;
        private readonly ILogger? _logger;

        public CatalogStepAction(
            string actionRef,
            IWorkflowOperationInvoker invoker,
            IEntityStatusAdapterRegistry? adapters,
            IWebhookSender? webhooks,
            ISubprocessStarter? subprocesses,
            ILogger? logger)
        {
            _actionRef = actionRef;
            _invoker = invoker;
            _adapters = adapters;
            _webhooks = webhooks;
            _subprocesses = subprocesses;
            _logger = logger;
        }

        public async Task<SagaStepResult> InvokeAsync(SagaStepInvocation<SagaExecutionContext> invocation, CancellationToken ct)
        {
            // Everything below reads the payload, step id and context off the invocation, so a
            // null one is rejected before any of it.
            ArgumentNullException.ThrowIfNull(invocation);

            // The trusted, runner-bound step content.
            SagaStepPayload? payload = SagaPlanSerialization.Read(invocation.Payload);
            // A payload that does not read back as a step payload fails the step rather than
            // falling through to the plugin branch with no plugin or operation.
            if (payload is null)
            {
                _logger?.LogWarning("Saga step {StepId} ({ActionRef}) has an unreadable payload", invocation.StepId, _actionRef);
                return SagaStepResult.Failed(
                    "saga.step.unreadable_payload",
                    $"Step '{invocation.StepId}' payload is not a {nameof(SagaStepPayload)}");
            }

            // An explicitly refused step — nothing to dispatch.
            if (!string.IsNullOrEmpty(payload.RefusalCode))
            {
                // A refusal code wins over the step kind: nothing is dispatched and the payload's
                // own code and reason become the failure.
                return SagaStepResult.Failed(
                    payload.RefusalCode,
                    payload.RefusalReason ?? $"Step '{invocation.StepId}' is refused; nothing was dispatched.");
            }

            // Parameters are bound once here, so every kind below sees the same bound values; an
            // unbound placeholder such as "{{missing}}" reaches the step unchanged.
            IReadOnlyDictionary<string, string> values = Expand(payload.Parameters, invocation.Context.Parameters);

            // Any kind not listed, including a plugin operation, falls to the invoker, so a new
            // primitive kind must be added here or it is sent to the invoker as a plugin call.
            return payload.Kind switch
            {
                SagaStepKind.SetField => await SetFieldAsync(values, invocation, ct).ConfigureAwait(false),
                SagaStepKind.Webhook => await WebhookAsync(values, invocation, ct).ConfigureAwait(false),
                SagaStepKind.StatusProjection => StatusProjection(invocation),
                SagaStepKind.Subprocess => await SubprocessAsync(values, invocation, ct).ConfigureAwait(false),
                _ => await PluginOpAsync(payload, values, invocation, ct).ConfigureAwait(false),
            };
        }

        /// <summary>A catalog <c>plugin:op</c>: the step's bound parameters go to the operation through the
        /// invoker, together with the run's scope and the step's correlation. A step that waits for a signal
        /// suspends on the <c>requestId</c> the operation's result carries.</summary>
        private async Task<SagaStepResult> PluginOpAsync(
            SagaStepPayload payload,
            IReadOnlyDictionary<string, string> values,
            SagaStepInvocation<SagaExecutionContext> invocation,
            CancellationToken ct)
        {
            using JsonDocument? inputPayload = Document(values);

            // The step's correlation reaches the operation on the invoker's own seam; the value of the
            // reply's requestId is not assumed to be that correlation.
            WorkflowOperationResult result = await _invoker
                .InvokeAsync(payload.Plugin, payload.Operation, inputPayload,
                    invocation.Context.Scope, Correlation(invocation), ct)
                .ConfigureAwait(false);

            // An operation that fails never suspends, even when the step waits for a signal; its
            // own code and message are kept and the defaults apply only when they are null.
            if (!result.Success)
            {
                return SagaStepResult.Failed(
                    result.ErrorCode ?? "saga.step.operation_failed",
                    result.ErrorMessage ?? $"{payload.Plugin}:{payload.Operation} reported failure");
            }

            // The raw JSON of the whole result is the step output; with no result payload the
            // output is null.
            string? output = result.ResultPayload?.RootElement.GetRawText();

            if (!payload.SuspendUntilSignal)
            {
                return SagaStepResult.Completed(output);
            }

            // The suspension key is the reply's requestId, not the step's correlation; a missing,
            // non-string or blank requestId fails the step instead of suspending with nothing to
            // resume on.
            string? requestId = RequestId(result.ResultPayload);
            if (string.IsNullOrWhiteSpace(requestId))
            {
                return SagaStepResult.Failed(
                    "saga.step.suspend_no_correlation",
                    $"Step '{invocation.StepId}' waits for a signal but {payload.Plugin}:{payload.Operation} returned no requestId to correlate on.");
            }

            return SagaStepResult.Suspended(requestId);
        }

        /// <summary>Write a value into one declared field of the run's entity.</summary>
        private async Task<SagaStepResult> SetFieldAsync(
            IReadOnlyDictionary<string, string> values,
            SagaStepInvocation<SagaExecutionContext> invocation,
            CancellationToken ct)
        {
            // A field that is absent, empty or only whitespace fails before the entity or adapter
            // is looked at, so this failure is reported first.
            if (!values.TryGetValue("field", out string? field) || string.IsNullOrWhiteSpace(field))
            {
                return SagaStepResult.Failed(
                    "saga.step.setfield_no_field",
                    $"Set-field step '{invocation.StepId}' has no 'field' parameter.");
            }

            EntityRef? entity = invocation.Context.Entity;
            if (entity is null)
            {
                return SagaStepResult.Failed(
                    "saga.step.no_entity",
                    $"Set-field step '{invocation.StepId}' has no entity in the run context.");
            }

            IEntityStatusAdapter? adapter = _adapters?.Get(entity.AdapterKey);
            if (adapter is null)
            {
                return SagaStepResult.Failed(
                    "saga.step.adapter_unknown",
                    $"No status adapter registered for key '{entity.AdapterKey}'.");
            }

            // A missing "value" parameter passes null to the adapter rather than failing the step.
            await adapter.SetFieldAsync(entity, field, values.GetValueOrDefault("value"), ct).ConfigureAwait(false);
            return SagaStepResult.Completed();
        }

        /// <summary>Status projection: no side-effect here; refused without an adapter for the entity.</summary>
        private SagaStepResult StatusProjection(SagaStepInvocation<SagaExecutionContext> invocation)
        {
            EntityRef? entity = invocation.Context.Entity;
            if (entity is null)
            {
                return SagaStepResult.Failed(
                    "saga.step.no_entity",
                    $"Status-projection step '{invocation.StepId}' has no entity in the run context.");
            }

            // Only the presence of an adapter for the entity's key is checked; nothing is written.
            return _adapters?.Get(entity.AdapterKey) is not null
                ? SagaStepResult.Completed()
                : SagaStepResult.Failed(
                    "saga.step.adapter_unknown",
                    $"No status adapter registered for key '{entity.AdapterKey}'.");
        }

        /// <summary>Start a child instance and suspend the run on it.</summary>
        private async Task<SagaStepResult> SubprocessAsync(
            IReadOnlyDictionary<string, string> values,
            SagaStepInvocation<SagaExecutionContext> invocation,
            CancellationToken ct)
        {
            if (_subprocesses is null)
            {
                return SagaStepResult.Failed(
                    "saga.step.subprocess_unavailable",
                    $"Subprocess step '{invocation.StepId}' cannot run: no {nameof(ISubprocessStarter)} is composed.");
            }

            if (!values.TryGetValue("definitionKey", out string? definitionKey) || string.IsNullOrWhiteSpace(definitionKey))
            {
                return SagaStepResult.Failed(
                    "saga.step.subprocess_no_definition",
                    $"Subprocess step '{invocation.StepId}' has no 'definitionKey' parameter.");
            }

            // The definition key picks the child definition and is not passed on as an input;
            // every other bound parameter is.
            var childInputs = values
                .Where(v => !string.Equals(v.Key, "definitionKey", StringComparison.Ordinal))
                .ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);

            var request = new SubprocessRequest(
                WorkflowSagaCorrelation.ForChild(invocation.CorrelationId, invocation.StepId),
                definitionKey,
                invocation.Context.Scope,
                invocation.Context.Entity,
                childInputs,
                invocation.Context.DefinitionScope);

            // The run suspends on whatever the starter returns; a failed start surfaces as an
            // exception from the starter, not as a failed step.
            return SagaStepResult.Suspended(await _subprocesses.StartAsync(request, ct).ConfigureAwait(false));
        }

        /// <summary>The config-driven outbound call. Delivery success completes the step; a failed delivery fails it.</summary>
        private async Task<SagaStepResult> WebhookAsync(
            IReadOnlyDictionary<string, string> values,
            SagaStepInvocation<SagaExecutionContext> invocation,
            CancellationToken ct)
        {
            if (_webhooks is null)
            {
                return SagaStepResult.Failed(
                    "saga.step.webhook_unavailable",
                    $"Webhook step '{invocation.StepId}' cannot run: no {nameof(IWebhookSender)} is composed.");
            }

            if (!values.TryGetValue("url", out string? url) || string.IsNullOrWhiteSpace(url))
            {
                return SagaStepResult.Failed(
                    "saga.step.webhook_no_url",
                    $"Webhook step '{invocation.StepId}' has no 'url' parameter.");
            }

            // The url and method choose the request and are kept out of the body; what is left
            // becomes the JSON body.
            var body = values
                .Where(v => !string.Equals(v.Key, "url", StringComparison.Ordinal)
                    && !string.Equals(v.Key, "method", StringComparison.Ordinal))
                .ToDictionary(v => v.Key, v => v.Value, StringComparer.Ordinal);

            // A missing or blank method falls back to POST.
            string method = values.TryGetValue("method", out string? m) && !string.IsNullOrWhiteSpace(m) ? m : "POST";
            // With only url and method declared the body is empty and no body is sent at all,
            // rather than an empty JSON object.
            string? jsonBody = body.Count == 0 ? null : JsonSerializer.Serialize(body, SagaPlanSerialization.Options);

            WebhookResult result = await _webhooks.SendAsync(url, method, jsonBody, Correlation(invocation), ct).ConfigureAwait(false);
            return result.Success
                ? SagaStepResult.Completed()
                : SagaStepResult.Failed(
                    "saga.step.webhook_failed",
                    result.Error ?? (result.StatusCode is int statusCode ? $"HTTP {statusCode}" : "webhook failed"));
        }

        private static string Correlation(SagaStepInvocation<SagaExecutionContext> invocation) =>
            WorkflowSagaCorrelation.ForStep(invocation.CorrelationId, invocation.StepId, invocation.IsCompensation);

        /// <summary>The value of an operation result's optional string <c>requestId</c> — not assumed to
        /// equal the invocation's correlation. The runner suspends the run on this value.</summary>
        private static string? RequestId(JsonDocument? payload) =>
            payload is not null
            && payload.RootElement.ValueKind == JsonValueKind.Object
            && payload.RootElement.TryGetProperty("requestId", out JsonElement value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        /// <summary>Built fresh per invocation; <c>null</c> when the step has no parameters.</summary>
        private static JsonDocument? Document(IReadOnlyDictionary<string, string> values) =>
            values.Count == 0 ? null : JsonSerializer.SerializeToDocument(values, SagaPlanSerialization.Options);

        /// <summary>Bind the declared <c>{{name}}</c> placeholders against the run's parameter
        /// values. A placeholder that names no value is left as written.</summary>
        private static Dictionary<string, string> Expand(
            IReadOnlyDictionary<string, string> declared,
            IReadOnlyDictionary<string, string> values)
        {
            var bound = new Dictionary<string, string>(declared.Count, StringComparer.Ordinal);
            foreach ((string name, string raw) in declared)
            {
                string value = raw;
                foreach ((string key, string replacement) in values)
                {
                    // Every run value is tried in turn, so a replacement that itself contains
                    // "{{other}}" can be expanded again by a later key; the result depends on the
                    // order of the run's values.
                    value = value.Replace("{{" + key + "}}", replacement, StringComparison.Ordinal);
                }

                // Indexer assignment keeps the last value if a name repeats instead of throwing.
                bound[name] = value;
            }

            return bound;
        }
    }
}
