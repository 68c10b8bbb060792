namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// One configured effect: a plugin operation and its parameters (Grid/FractAL-2.md §3.4). The caller's
/// authorization (ADR-020) on the operation gates it — the same rule as direct plugin invocation.
/// <para>
/// The effect's declared "status". Follows existing conventions: ordered steps + compensation
/// (<c>execute_data_plugin_operations</c>); run-vs-(compensate,skip-remainder) for orphans
/// (<c>On_Task_solved</c>).
/// </para>
/// </summary>
/// <param name="Id">Stable step identifier — the unit of step-run idempotency (<c>execute_data_plugin_operations</c>).</param>
/// <param name="CompensationOperationName">Undo operation on the same plugin, run in reverse order on failure.</param>
/// <param name="Kind">How the step is run. <see cref="EffectKind.PluginOp"/> (the default) dispatches
/// <c>Plugin</c>/<c>Operation</c>; <see cref="EffectKind.Webhook"/>/<see cref="EffectKind.SetField"/> are the
/// task-resolution handlers (<c>On_Task_solved</c>): realised as plugin ops of the reserved core plugin inside
/// the engine — <c>Parameters</c> are the handler's config (<c>url</c>/<c>method</c>/<c>body</c>, or
/// <c>field</c>/<c>value</c>).</param>
public sealed record EffectStep(
    string Id,
    string PluginName,
    string OperationName,
    IReadOnlyDictionary<string, string> Parameters,
    string? CompensationOperationName = null,
    EffectKind Kind = EffectKind.PluginOp)
{
    /// <summary>
    /// "Fütési lehetőségek" (<c>Grid/FractAL-2.md</c> §3.8): which entities the action applies to. Defaults to
    /// <see cref="Abstractions.AppliesTo.Universal"/> — every entity is in scope.
    /// </summary>
    public AppliesTo AppliesTo { get; init; } = Abstractions.AppliesTo.Universal;

    /// <summary>
    /// "Terjedelem": <c>default</c> (the whole effect runs once) vs <c>single_task_object</c>
    /// (the triggering task's own task object is this action's input).
    /// </summary>
    public InputScope InputScope { get; init; }

    /// <summary>
    /// Stable identifier of the action this step realises — the host's mapping key for scheduling
    /// resolution (<c>Possible_actions.md</c>: <c>action</c> names what it maps to). Equals
    /// <c>"{PluginName}:{OperationName}"</c> for <see cref="EffectKind.PluginOp"/>; for the typed task-resolution
    /// handlers (never plugin ops) it is the reserved <c>core:webhook</c> / <c>core:set-field</c>.
    /// </summary>
    public string ActionId { get; init; } = Kind switch
    {
        EffectKind.Webhook => "core:webhook",
        EffectKind.SetField => "core:set-field",
        _ => PluginName + ":" + OperationName,
    };

    /// <summary>
    /// "Siker feltétele" (<c>On_Task_solved</c>): what to do with the action attached to a <i>discarded</i>
    /// task object (run, compensate or skip).
    /// </summary>
    public OrphanPolicy OrphanPolicy { get; init; }

    /// <summary>
    /// "Success regardless of path" (<c>On_Task_solved</c>): execute the rest of the effect batch even if this
    /// step <i>fails</i> (the failure is still recorded). Recorded lifecycle determinations remain primary; a
    /// transport/incorporation side-effect failure may be absorbed by this post-persist effect command contract.
    /// </summary>
    public bool ContinueOnFailure { get; init; } = false;

    /// <summary>A plugin-operation step (the default kind).</summary>
    public static EffectStep PluginOp(string id, string plugin, string operation, IReadOnlyDictionary<string, string> parameters, string? compensation = null)
        => new(id, plugin, operation, parameters, compensation, EffectKind.PluginOp);

    /// <summary>
    /// A webhook effect: the external-closure notifier (Lifecycle_Models.md). Compiled, not hard-coded:
    /// <c>core:webhook</c> is a reserved INTERNAL plugin — its <c>webhook</c> operation POSTs the
    /// <c>core:delivery_context</c> envelope to <paramref name="url"/> through the host's
    /// <c>ILifecycleWebhookSender</c>.
    /// </summary>
    public static EffectStep Webhook(string id, string url, string method = "POST", IReadOnlyDictionary<string, string>? body = null)
        => new(id, "", "", new Dictionary<string, string>(body ?? new Dictionary<string, string>(), StringComparer.Ordinal) { ["url"] = url, ["method"] = method }, Kind: EffectKind.Webhook);

    /// <summary>
    /// A set-field effect: set a row on the flow-supplied task object (<c>On_Task_solved</c>). Compiled, not
    /// hard-coded: <c>core:set-field</c> is a reserved INTERNAL plugin — its <c>set_field</c> operation delegates
    /// to the host's <c>ILifecycleFieldSetter</c> with the <c>core:task_data_object</c> envelope and the literal
    /// config values. Absent <paramref name="value"/> means "there is no value" (no <c>value</c> parameter is set).
    /// </summary>
    public static EffectStep SetField(string id, string field, string? value)
    {
        // Keys use ordinal comparison, so "field" and "Field" would be separate entries. These
        // exact lowercase names are the set-field handler's config keys.
        var p = new Dictionary<string, string>(StringComparer.Ordinal) { ["field"] = field };
        // A null value leaves the key out entirely, so a missing "value" key is the only sign that
        // there is no value. Whenever the key is present, it holds the given string.
        if (value is not null) p["value"] = value;
        // Plugin and operation names stay empty, and ActionId comes from Kind, so this step
        // reports "core:set-field". By contrast, PluginOp("s1", "crm", "close") reports
        // "crm:close". ActionId is computed only once, at construction. A `with` expression that
        // changes Kind, PluginName or OperationName keeps the old ActionId unless ActionId is set
        // in the same expression. AppliesTo stays Universal, ContinueOnFailure stays false, and
        // InputScope and OrphanPolicy take their enum defaults.
        return new(id, "", "", p, Kind: EffectKind.SetField);
    }
}
