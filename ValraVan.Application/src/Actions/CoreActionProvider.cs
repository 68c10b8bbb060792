using ValraVan.Application.Abstractions.Actions;

namespace ValraVan.Application.Actions;

/// <summary>
/// STATIC intake — the CORE <c>core:*</c> actions every bundle may reference (ADR-0048 §D10).
///
/// <para>Rank <see cref="ActionProviderRank.Core"/>.</para>
/// </summary>
public sealed class CoreActionProvider : IActionProvider
{
    /// <summary>
    /// Core rank decides whether a plugin action with the same core:* id replaces one of these.
    /// </summary>
    public ActionProviderRank Rank => ActionProviderRank.Core;

    /// <summary>One POCO per <c>core:*</c> id. No input schema (static, no ParameterSchema to fold in).</summary>
    public IReadOnlyList<ActionDescriptor> Provide() =>
        new[]
        {
            new ActionDescriptor("core:set-field", ActionBinding.SetField, ActionIntent.Mutate,
                Destructive: true, Idempotent: true, CostClass: ActionCostClass.Trivial,
                Notifies: null, InputSchema: null, Title: "Set Field",
                Description: "Set a field on the governed entity via its lifecycle adapter."),
            new ActionDescriptor("core:webhook", ActionBinding.Webhook, ActionIntent.Notify,
                // NOT idempotent: a webhook POST that TIMES OUT may have been delivered before the
                // timeout — replaying it is not a no-op.
                Destructive: true, Idempotent: false, CostClass: ActionCostClass.Trivial,
                Notifies: null, InputSchema: null, Title: "Webhook",
                Description: "POST/PUT to an external URL via the SSRF-guarded sender."),
        };
}
