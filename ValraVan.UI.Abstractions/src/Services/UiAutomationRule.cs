using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// One declarative automation-rule summary, read by the Shell's Automations
    /// list.
    /// </summary>
    /// <param name="Id">The rule id (natural key per tenant).</param>
    /// <param name="TenantId">The owning tenant (immutable once saved).</param>
    /// <param name="Enabled">Whether the rule currently fires on a matching trigger.</param>
    /// <param name="TriggerKind">The trigger kind.</param>
    /// <param name="TriggerFilter">Opaque trigger constraint JSON, or <see langword="null"/>.</param>
    /// <param name="Actions">Ordered actions fired when the trigger matches.</param>
    /// <param name="IsReadOnly">Whether the rule is shown read-only.</param>
    public sealed record UiAutomationRule(
        string Id,
        string TenantId,
        bool Enabled,
        string TriggerKind,
        string? TriggerFilter,
        IReadOnlyList<UiAutomationAction> Actions,
        bool IsReadOnly);
}
