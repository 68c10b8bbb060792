namespace ValraVan.Workflow.Abstractions;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Save-time checks of an <see cref="AutomationRule"/> against the definitions it would start.
/// </summary>
public static class AutomationRuleValidation
{
    /// <summary>
    /// The message for the first action whose definition the rule's tenant cannot start (no
    /// active, unretired version in the tenant's own scope, which is where the dispatcher starts
    /// it), or null when every action can start.
    /// </summary>
    public static async Task<string?> FirstUnstartableActionAsync(
        IWorkflowDefinitionStore definitions, AutomationRule rule, CancellationToken ct = default)
    {
        foreach (var action in rule.Actions)
        {
            var latest = await definitions.GetLatestAsync(rule.TenantId, action.DefinitionKey, ct).ConfigureAwait(false);
            if (latest is null || latest.Retired)
                return $"Action '{action.DefinitionKey}': no active process definition '{action.DefinitionKey}' for tenant '{rule.TenantId}', so the rule could never start it.";
        }

        return null;
    }
}
