namespace ValraVan.Workflow.Application;

using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

/// <summary>
/// Save-time check for the workflow actions/predicates unification: verifies that every AUTHORED
/// effect target (<see cref="WorkflowEffect.ActionId"/>) resolves through the SAME
/// <see cref="IEffectActionResolver"/> the runtime uses when firing the effect. A non-resolving
/// ActionId is a guaranteed runtime orphan (the executor only understands resolving ids), so it is
/// rejected at authoring time instead of blocking the case at first dispatch.
/// </summary>
/// <remarks>
/// Coupling note: the executor dispatches a plugin-op effect on its <c>PluginName</c>/<c>OperationName</c>
/// (not on the ActionId), so a resolving plugin-op action must also name both. Kept interface-level — no
/// registry/plugin coupling — so the Application layer never grows a Core/Plugins dependency.
/// </remarks>
public static class WorkflowDefinitionActionLinter
{
    /// <summary>
    /// Plugin id of a workflow action id. Action ids are <c>{pluginId}:{actionName}</c>,
    /// so the owning plugin is the text before the FIRST colon — the unit an install can be missing.
    /// Falls back to the whole id when there is no such colon (malformed), so the finding still names
    /// something rather than nothing.
    /// </summary>
    public static string PluginOf(string actionId)
    {
        // A null id is read as empty, so the result is empty rather than an exception.
        var id = actionId ?? string.Empty;
        var colon = id.IndexOf(':', StringComparison.Ordinal);
        // A colon at index 0 (e.g. ":send") gives no plugin prefix, so the whole id is returned;
        // "mail:send" gives "mail", and "a:b:c" gives "a".
        return colon > 0 ? id[..colon] : id;
    }

    /// <summary>
    /// Returns a finding for each authored effect whose ActionId does not resolve, or whose
    /// resolving plugin-op action has a blank target.
    /// Empty = every authored action reference is executable-by-construction.
    /// </summary>
    /// <param name="installedPlugins">
    /// Plugin ids running on this host, optional. When supplied, an effect whose action id does not
    /// resolve and whose plugin is NOT in the set is the plugin-absence case (arm inert until the
    /// plugin ships) and is reported as a <c>plugin-not-installed</c> warning. Every other
    /// unresolved id is an <c>action-unresolved</c> error.
    /// </param>
    public static IReadOnlyList<LintFinding> Validate(
        WorkflowDefinition def,
        IEffectActionResolver resolver,
        IReadOnlySet<string>? installedPlugins = null)
    {
        ArgumentNullException.ThrowIfNull(def);
        ArgumentNullException.ThrowIfNull(resolver);

        var findings = new List<LintFinding>();

        // Only transition effects are checked; findings keep transition order, then effect order,
        // and duplicates are not merged.
        foreach (var transition in def.Transitions)
        {
            foreach (var effect in transition.Effects)
            {
                // These effect kinds carry no action target; they are not checked here.
                if (effect.Kind is WorkflowEffectKind.Subprocess or WorkflowEffectKind.StatusProjection or WorkflowEffectKind.Fail)
                {
                    continue;
                }

                // Resolution goes through the same resolver the runtime uses, so a save-time pass
                // matches what dispatch can execute.
                var resolution = resolver.Resolve(effect.ActionId);
                if (!resolution.Found)
                {
                    // The plugin is derived from the id text, because an unresolved id has no
                    // catalog entry to ask.
                    var plugin = PluginOf(effect.ActionId);
                    // An unresolved id whose plugin is not installed here is the plugin-absence case,
                    // not an authoring error.
                    if (installedPlugins is not null && !installedPlugins.Contains(plugin))
                    {
                        findings.Add(new LintFinding(
                            LintSeverity.Warning,
                            "plugin-not-installed",
                            $"Effect '{effect.Id}' on transition '{transition.Id}' uses '{effect.ActionId}', and plugin " +
                            $"'{plugin}' is not installed on this deployment. That arm is inert here and " +
                            "fails closed at dispatch; the rest of the definition is unaffected."));
                    }
                    else
                    {
                        findings.Add(new LintFinding(
                            LintSeverity.Error,
                            "action-unresolved",
                            $"Effect '{effect.Id}' on transition '{transition.Id}' has ActionId '{effect.ActionId}', which does " +
                            "not resolve to an executable action in the catalog (a runtime orphan would block and compensate the transition)."));
                    }

                    // An unresolved effect gets exactly one finding; the blank-target check below
                    // needs a resolution to apply.
                    continue;
                }

                // Plugin-op runtime coupling: the executor dispatches on PluginName + OperationName, NOT on the
                // ActionId. A resolving plugin-op action with a blank target would sail past save then fail at
                // runtime — reject it up front.
                if (resolution.Dispatch is EffectDispatch.PluginOp
                    && (string.IsNullOrWhiteSpace(effect.PluginName)
                        || string.IsNullOrWhiteSpace(effect.OperationName)))
                {
                    findings.Add(new LintFinding(
                        LintSeverity.Error,
                        "plugin-op-target-blank",
                        $"Effect '{effect.Id}' on transition '{transition.Id}' resolves to a plugin-op action but has a " +
                        "blank PluginName/OperationName; the executor dispatches those fields (not the ActionId), so the effect would misfire at runtime."));
                }
            }
        }

        // An empty list means no action findings; callers decide whether a warning blocks
        // anything.
        return findings;
    }
}
