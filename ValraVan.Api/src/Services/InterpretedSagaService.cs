using Dispatch.IO.Saga;
using ValraVan.Saga;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Workflow.Abstractions.Sagas;

namespace ValraVan.Api.Services;

/// <summary>
/// The operator-facing saga surface — <i>not</i> the workflow engine's effect ledger.
///
/// A workflow execution drives its effects through an ephemeral <c>EffectLedger</c>, a
/// different persistence channel that is never listed here. Everything this service lists, a
/// user created through the saga endpoints.
///
/// It executes through the same <see cref="ISagaStepRunner{TState,TContext}"/> the workflow
/// effect path uses, so an operator-created saga and a workflow effect have one engine. The one
/// thing not shared is the transaction participant: this is a live runner, so there is no
/// rollback partner — a step that causes work to happen remotely has done exactly that.
/// </summary>
public sealed class InterpretedSagaService(
    ISagaStateStore<InterpretedSagaState> states,
    ISagaStepRunner<InterpretedSagaState, SagaExecutionContext> runner,
    IInterpretedSagaReadStore runs) : IUiSagaService
{
    /// <summary>What a run's definition column holds once it acts directly on the catalog.</summary>
    private const string AdHocDefinitionKey = "adhoc";

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; the same options must be used to
    /// serialize and deserialize PlanJson or the plan will not round-trip.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions PlanJson = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<UiSagaInstance>> ListAsync(CancellationToken ct = default)
    {
        // At most 100 runs are listed.
        var rows = await runs.ListAsync(100, ct).ConfigureAwait(false);
        return [.. rows.Select(Map)];
    }

    public async Task<UiSagaInstance?> GetAsync(string sagaId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sagaId);

        var row = await runs.GetAsync(sagaId, ct).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    public async Task<string> CreateAsync(
        string name,
        string description,
        string stepsJson,
        string userId,
        string tenantId,
        string email,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stepsJson);

        // The plan is parsed up front so a malformed one is rejected at creation, not discovered
        // the first time the saga runs.
        var plan = ParseAuthored(stepsJson);

        // The tenant is embedded in the id, so two tenants can never collide on a saga id even
        // before the GUID; "N" formatting drops the hyphens.
        var sagaId = $"saga:{tenantId}:{Guid.NewGuid():N}";
        var state = new InterpretedSagaState
        {
            CorrelationId = sagaId,
            DefinitionKey = plan.Key,
            DefinitionVersion = plan.Version,
            Name = name,
            Description = string.IsNullOrWhiteSpace(description) ? null : description,
            CreatedByUserId = userId,
            TenantId = tenantId,
            CreatedByEmail = email,
            PlanJson = System.Text.Json.JsonSerializer.Serialize(plan, PlanJson),
        };

        // Nothing runs at creation; execution is a separate call.
        await states.SaveAsync(state, ct).ConfigureAwait(false);
        return sagaId;
    }

    public async Task ExecuteAsync(string sagaId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sagaId);
        var state = await states.LoadAsync(sagaId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Saga '{sagaId}' does not exist.");

        // A row with no plan is not executable here, matching the rule used for cancellation
        // below.
        if (string.IsNullOrEmpty(state.PlanJson))
        {
            throw new InvalidOperationException(
                $"Saga '{sagaId}' carries no plan, so there is nothing to execute.");
        }

        var plan = System.Text.Json.JsonSerializer.Deserialize<AuthoredSagaDefinition>(
            state.PlanJson, PlanJson)
            ?? throw new InvalidOperationException($"Saga '{sagaId}' has an unreadable plan.");

        // The stored plan is rebuilt into an engine plan on every execution rather than cached, so
        // the persisted JSON is the single source of what runs.
        await runner.RunAsync(sagaId, SagaPlanBuilder.Build(plan), Context(state), ct).ConfigureAwait(false);
    }

    public async Task CancelAsync(string sagaId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sagaId);
        var state = await states.LoadAsync(sagaId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Saga '{sagaId}' does not exist.");

        RequireOperatorSaga(state, sagaId);
        await runner.CancelAsync(sagaId, Context(state), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses to cancel a workflow engine effect ledger. An operator-created saga carries its plan in
    /// <see cref="InterpretedSagaState.PlanJson"/>; <c>EffectLedger</c> never does.
    /// </summary>
    private static void RequireOperatorSaga(InterpretedSagaState state, string sagaId)
    {
        if (string.IsNullOrEmpty(state.PlanJson))
        {
            throw new InvalidOperationException(
                $"'{sagaId}' is not an operator-created saga — it is a workflow engine effect ledger, " +
                "which the engine owns. Cancel the workflow instance instead.");
        }
    }

    /// <summary>Who the steps run as — recorded from the admin who created the saga.</summary>
    private static SagaExecutionContext Context(InterpretedSagaState state) =>
        new(new ValraVan.Workflow.Abstractions.Execution.WorkflowOperationScope(
            state.TenantId ?? string.Empty,
            state.CreatedByUserId ?? string.Empty,
            state.CreatedByEmail),
            new Dictionary<string, string>(StringComparer.Ordinal));

    // ── Plan ──

    /// <summary>
    /// Parses a saga definition authored in the designer. The designer speaks the catalog directly:
    /// each step is a <c>plugin</c> + <c>operation</c> from the action catalog, with a flat
    /// <c>parameters</c> object.
    /// </summary>
    private static AuthoredSagaDefinition ParseAuthored(string stepsJson)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(stepsJson);
        // Parse itself throws on malformed JSON, so a bad document never reaches state creation.
        if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new InvalidOperationException("The steps document must be a JSON array.");

        var steps = new List<AuthoredSagaStep>();
        // The ordinal only feeds default labels, so an array of three unnamed steps yields
        // "step-0", "step-1", "step-2".
        var ordinal = 0;
        foreach (var step in doc.RootElement.EnumerateArray())
        {
            steps.Add(ParseStep(step, (ordinal++).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Checked after parsing so an empty array is rejected with a clearer message than a parse
        // error.
        if (steps.Count == 0)
            throw new InvalidOperationException("A saga needs at least one step.");

        // Every authored plan is stored under the ad-hoc key at version 1; there is no versioning
        // across edits.
        return new AuthoredSagaDefinition(AdHocDefinitionKey, 1, steps);
    }

    private static AuthoredSagaStep ParseStep(System.Text.Json.JsonElement step, string ordinal)
    {
        // A 'tool' is a system operation that bypasses the catalog. Sagas carry only plugin
        // actions, so a tool step is rejected loudly.
        if (step.TryGetProperty("tool", out _))
        {
            throw new InvalidOperationException(
                "System 'tool' steps are no longer supported. The interpreted saga dispatches through the action "
                + "catalog, so express the operation as a catalog action and use 'plugin'/'operation' instead.");
        }

        // A non-string id is ignored and the positional label used instead.
        var label = step.TryGetProperty("id", out var id)
            && id.ValueKind == System.Text.Json.JsonValueKind.String
                ? id.GetString()!
                : $"step-{ordinal}";

        AuthoredSagaStep? compensation = null;
        if (step.TryGetProperty("compensationStep", out var comp)
            && comp.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // The compensation step is parsed with the same rules as a forward step, so it too
            // must name a plugin and operation; its ordinal gets a "c" suffix, e.g. step 2's undo
            // defaults to label "step-2c".
            compensation = ParseStep(comp, $"{ordinal}c");
        }

        // Only the compensation's action is carried over; its label and any nested compensation of
        // its own are dropped.
        return new AuthoredSagaStep(label, Payload(step), compensation?.Action, false);
    }

    /// <summary>
    /// Builds a step straight off the catalog — the same <c>plugin</c> + <c>operation</c> + flat
    /// parameter object the workflow designer writes for an <c>IA.EFFECT</c>, so a saga step is the
    /// very same kind of action rather than a generic one in a costume.
    /// </summary>
    private static SagaStepPayload Payload(System.Text.Json.JsonElement step)
    {
        // GetString throws if the property exists but is not a JSON string or null, so a numeric
        // plugin value fails creation.
        var plugin = step.TryGetProperty("plugin", out var p)
            ? p.GetString() : null;
        var operation = step.TryGetProperty("operation", out var o)
            ? o.GetString() : null;

        if (string.IsNullOrWhiteSpace(plugin) || string.IsNullOrWhiteSpace(operation))
        {
            throw new InvalidOperationException(
                "Each step needs a 'plugin' and an 'operation'.");
        }

        // Ordinal comparison keeps parameter names case-sensitive; a repeated name in the object
        // keeps the last value.
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (step.TryGetProperty("parameters", out var pm)
            && pm.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var prop in pm.EnumerateObject())
            {
                // Parameters are flattened to strings: a JSON string keeps its unescaped value,
                // anything else keeps its raw JSON text, e.g. 5 becomes "5" and {"a":1} stays as
                // written. A JSON null string value becomes an empty string.
                parameters[prop.Name] = prop.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? prop.Value.GetString() ?? string.Empty
                    : prop.Value.GetRawText();
            }
        }

        return new SagaStepPayload
        {
            Kind = SagaStepKind.PluginOp,
            Plugin = plugin,
            Operation = Canonical(operation),
            Parameters = parameters,
        };
    }

    /// <summary>
    /// The designer's operation picker, the workflow designer's catalog binder, and the plugin
    /// dispatcher each canonicalise independently, so an enum spelling can arrive here instead of the
    /// catalog's PascalCase one. Normalised here as well, so a spelling that reached the app without
    /// passing through the designer's binder still dispatches.
    /// </summary>
    private static string Canonical(string operation) =>
        System.Enum.TryParse<ValraVan.Plugin.Abstractions.PluginOperation>(operation, ignoreCase: true, out var value)
            ? ValraVan.Plugin.Abstractions.Operations.OperationStringMapper.ToOperationString(value)
            : operation;

    // ── Mapping ──

    private static UiSagaInstance Map(InterpretedSagaRunRow row) => new()
    {
        Id = row.SagaId,
        Name = string.IsNullOrWhiteSpace(row.Name) ? row.DefinitionKey : row.Name,
        Description = row.Description,
        Status = MapStatus(row),
        CreatedAt = row.CreatedAt.UtcDateTime,
        Steps = [.. row.Steps.Select(MapStep)],
    };

    private static UiSagaStep MapStep(InterpretedSagaStepRow step) => new()
    {
        Label = step.ActionRef,
        Status = MapStepStatus(step.Status),
        IsSystemStep = false,
    };

    /// <summary>
    /// The run's overall status follows from its <i>persisted</i> terminal outcome, not from any
    /// one step's — with termination recorded the run is over however the control flow got there
    /// (natural end, cancellation, deadline), and the steps it never reached are not "pending".
    /// A cancellation is not a failure, so it is checked first and cannot fall through to the
    /// generic "something broke" branch; and compensation, once it has completed, is what the run
    /// ended with.
    /// </summary>
    private static UiSagaStatus MapStatus(InterpretedSagaRunRow row)
    {
        if (string.Equals(row.TerminationCode, "saga.run.cancelled", StringComparison.Ordinal))
            return UiSagaStatus.Cancelled;

        // Compensation outcomes outrank step failures: a run that failed and was then rolled back
        // shows as rolled back or rollback-failed, not as failed, because compensation is what it ended
        // with.
        if (row.Steps.Any(s => s.Status == "CompensationFailed")) return UiSagaStatus.RollbackFailed;
        if (row.Steps.Any(s => s.Status == "Compensated"))
            return row.IsComplete ? UiSagaStatus.RolledBack : UiSagaStatus.Compensating;

        if (row.Steps.Any(s => s.Status is "Failed" or "InDoubt" or "Orphaned")) return UiSagaStatus.Failed;
        // With no steps recorded yet the run has not started, so it is pending regardless of
        // completion.
        if (row.Steps.Count == 0) return UiSagaStatus.Pending;
        if (row.IsComplete) return UiSagaStatus.Completed;
        // A suspended step still counts as running for display.
        if (row.Steps.Any(s => s.Status is "Running" or "Suspended"))
            return UiSagaStatus.Running;
        // A mix of completed and pending steps with nothing currently running still means the run
        // is in progress.
        if (!row.Steps.All(s => s.Status == "Pending"))
            return UiSagaStatus.Running;
        return UiSagaStatus.Pending;
    }

    /// <summary>
    /// Any status this switch does not know falls back to pending rather than failing the whole
    /// listing.
    /// </summary>
    private static UiSagaStepStatus MapStepStatus(string status) => status switch
    {
        "Pending" => UiSagaStepStatus.Pending,
        "Running" or "Suspended" => UiSagaStepStatus.Running,
        "Completed" => UiSagaStepStatus.Completed,
        "Compensated" => UiSagaStepStatus.Skipped,
        "InDoubt" or "Failed" or "CompensationFailed" or "Orphaned" => UiSagaStepStatus.Failed,
        _ => UiSagaStepStatus.Pending,
    };
}
