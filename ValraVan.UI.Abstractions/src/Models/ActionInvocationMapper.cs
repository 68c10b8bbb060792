using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Pure conversion helpers between the UI's <see cref="ActionInvocation"/>
/// and the shared <see cref="EffectStep"/> "do X" description. No state, no I/O.
///
/// Linkage convention (fixed by the agent-authoring spec):
///   ActionId              == EffectStep.PluginName + ":" + EffectStep.OperationName
///   CompensationActionId  == EffectStep.PluginName + ":" + EffectStep.CompensationOperationName
/// A null <see cref="EffectStep.CompensationOperationName"/> means "no
/// compensation"; equivalently, <see cref="ActionInvocation.CompensationActionId"/>
/// == null.
/// </summary>
public static class ActionInvocationMapper
{
    /// <summary>EffectStep → ActionInvocation. Params is copied (Ordinal keys).</summary>
    public static ActionInvocation FromEffect(EffectStep e)
    {
        ArgumentNullException.ThrowIfNull(e);

        return new ActionInvocation
        {
            ActionId = e.ActionId,
            Params = e.Parameters.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
            CompensationActionId = e.CompensationOperationName is null
                ? null
                : e.PluginName + ":" + e.CompensationOperationName,
            OrphanPolicy = e.OrphanPolicy,
        };
    }

    /// <summary>
    /// Apply `inv` onto an existing EffectStep (which carries PluginName and
    /// other fields): replaces ActionId / Parameters /
    /// CompensationOperationName / OrphanPolicy from `inv`; every other
    /// property comes from `original` (via `with`). If
    /// `inv.CompensationActionId` is null or empty, CompensationOperationName
    /// becomes null; if it names another plugin or has no operation part,
    /// the original CompensationOperationName is kept.
    /// </summary>
    public static EffectStep ToEffect(ActionInvocation inv, EffectStep original)
    {
        ArgumentNullException.ThrowIfNull(inv);
        ArgumentNullException.ThrowIfNull(original);

        // Null-valued entries are dropped so the effect step never carries null parameters; keys
        // compare Ordinal, so "Key" and "key" stay distinct.
        var parameters = inv.Params
            .Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        string? compensationOperationName = original.CompensationOperationName;
        // A blank or null id clears compensation; a non-empty id that names another plugin or has
        // no operation part keeps the original name rather than failing.
        if (inv.CompensationActionId is { Length: > 0 } cid)
        {
            var (cPlugin, cOp) = SplitId(cid);
            // Only an id under this step's own plugin is accepted, since an effect step stores
            // just an operation name and takes its plugin from PluginName.
            if (string.Equals(cPlugin, original.PluginName, StringComparison.Ordinal) && cOp.Length > 0)
            {
                compensationOperationName = cOp;
            }
        }
        else
        {
            compensationOperationName = null;
        }

        return original with
        {
            ActionId = inv.ActionId,
            Parameters = parameters,
            CompensationOperationName = compensationOperationName,
            OrphanPolicy = inv.OrphanPolicy,
        };
    }

    /// <summary>
    /// Build an ActionInvocation from the separately-named
    /// (plugin, operation, parameters) triple a HostWorkflowExecutor callback
    /// provides: ActionId = plugin + ":" + operation, Params copied (Ordinal).
    /// </summary>
    public static ActionInvocation FromWorkflowAction(
        string plugin,
        string operation,
        IDictionary<string, string> parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        return new ActionInvocation
        {
            ActionId = plugin + ":" + operation,
            Params = new Dictionary<string, string>(parameters, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Reverse: split inv.ActionId → (plugin, operation, params) for the
    /// workflow-action callback paths. Splits at the FIRST ':'; if absent,
    /// plugin = whole id, operation = "".
    /// </summary>
    public static (string Plugin, string Operation, IReadOnlyDictionary<string, string> Parameters) ToWorkflowAction(ActionInvocation inv)
    {
        ArgumentNullException.ThrowIfNull(inv);

        var (plugin, operation) = SplitId(inv.ActionId);
        // Params is passed through as is, not copied, so the caller shares the invocation's
        // dictionary.
        return (plugin, operation, inv.Params);
    }

    /// <summary>
    /// Split at the FIRST ':' into (plugin, operation). If absent, the whole
    /// id is the plugin and the operation is "".
    /// </summary>
    private static (string Plugin, string Operation) SplitId(string id)
    {
        // Splitting at the first ':' lets the operation itself contain colons, e.g. "fs:copy:dir"
        // gives ("fs", "copy:dir").
        int idx = id.IndexOf(':', StringComparison.Ordinal);
        if (idx < 0)
        {
            // An id with no ':' yields an empty operation, which ToEffect treats as unusable for
            // compensation.
            return (id, "");
        }

        return (id[..idx], id[(idx + 1)..]);
    }
}
