/*
 * Lists, adds and removes consent rules, and supplies the plugin and operation names that a rule
 * editor offers as choices.
 */
using ValraVan.UI.Abstractions.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Services
{
    public interface IUiConsentService
    {
        Task<IReadOnlyList<UiConsentRule>> ListAllAsync(CancellationToken ct = default);

        Task AddRuleAsync(UiAddConsentRuleRequest request, CancellationToken ct = default);
        /// <summary>
        /// A rule is matched by plugin, capability, operation display text and source together; a
        /// caller that omits source targets the User source.
        /// </summary>
        Task RemoveRuleAsync(string pluginName, string capability, string operationDisplay,
            UiConsentRuleSource source = UiConsentRuleSource.User, CancellationToken ct = default);
        Task<IReadOnlyList<string>> GetPluginNamesAsync(CancellationToken ct = default);
        /// <summary>
        /// Operations of one plugin (of every plugin when null), for the second picker.
        /// </summary>
        Task<IReadOnlyList<string>> GetOperationsAsync(string? pluginName = null, CancellationToken ct = default);
    }
}
