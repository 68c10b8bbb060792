using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Services
{
    /// <summary>
    /// Automation rules (event-bus subscriptions authored from the UI) — display shape for Policies/Automation.
    /// </summary>
    public interface IUiAutomationRuleService
    {
        /// <summary>Every rule of this instance: its own user rules plus the shared
        /// platform rules, each flagged <see cref="UiAutomationRule.IsPlatform"/>.</summary>
        Task<IReadOnlyList<UiAutomationRule>> ListAsync(CancellationToken ct = default);

        /// <summary>The supported trigger kinds, shown in the rule editor's
        /// trigger picker.</summary>
        IReadOnlyList<string> TriggerKinds { get; }

        /// <summary>The schedule trigger kind the editor's interval builder completes with a Filter.</summary>
        string ScheduleTriggerKind { get; }

        /// <summary>A friendly label for a raw schedule Filter,
        /// or null for a shape with no curated label.</summary>
        string? DescribeScheduleInterval(string? filter);

        /// <summary>Creates (id empty) or replaces a rule.</summary>
        Task<string> SaveAsync(UiAutomationRule rule, CancellationToken ct = default);

        /// <summary>Deletes a rule; false when absent.</summary>
        Task<bool> DeleteAsync(string id, CancellationToken ct = default);

        /// <summary>Enable/disable a platform rule.</summary>
        Task<string> SetPlatformRuleEnabledAsync(string id, bool enabled, CancellationToken ct = default);
    }
}
