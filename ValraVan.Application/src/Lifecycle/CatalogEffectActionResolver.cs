using ValraVan.Application.Abstractions.Actions;
using ValraVan.Workflow.Abstractions.Execution;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Lifecycle;

/// <summary>
/// Default <see cref="IEffectActionResolver"/>: the action catalog is the single
/// authority for how a lifecycle-effect action runs. This maps an action id to
/// how it executes.
/// </summary>
/// <remarks>
/// A catalog hit resolves to its <see cref="ActionBinding">binding</see> as
/// the dispatch mode. Anything unknown, or bound to a mode that cannot run inside
/// a lifecycle effect, is reported as an orphan (fail-closed).
/// </remarks>
public sealed class CatalogEffectActionResolver : IEffectActionResolver
{
    private readonly IActionCatalog _catalog;
    private readonly ILogger<CatalogEffectActionResolver>? _logger;

    public CatalogEffectActionResolver(IActionCatalog catalog, ILogger<CatalogEffectActionResolver>? logger = null)
    {
        _catalog = catalog;
        _logger = logger;
    }

    public EffectResolution Resolve(string actionId)
    {
        var action = _catalog.TryGet(actionId);
        // An unknown id is reported as an orphan without logging, unlike a known but unrunnable
        // binding.
        if (action is null)
        {
            return EffectResolution.Orphan;
        }

        // Only these three bindings can run inside a lifecycle effect; any other binding,
        // including one added later, falls to the default arm and is reported as an orphan.
        return action.Binding switch
        {
            ActionBinding.PluginOp => EffectResolution.Resolved(EffectDispatch.PluginOp),
            ActionBinding.Webhook => EffectResolution.Resolved(EffectDispatch.Webhook),
            ActionBinding.SetField => EffectResolution.Resolved(EffectDispatch.SetField),
            _ => LogUnexecutable(actionId, action.Binding),
        };
    }

    private EffectResolution LogUnexecutable(string actionId, ActionBinding binding)
    {
        // The logger is optional, so with none supplied the orphan is returned with no trace.
        _logger?.LogWarning(
            "Lifecycle effect action '{ActionId}' resolves to binding {Binding}, which is not lifecycle-executable; treating as orphan (fail-closed)",
            actionId, binding);
        return EffectResolution.Orphan;
    }
}
