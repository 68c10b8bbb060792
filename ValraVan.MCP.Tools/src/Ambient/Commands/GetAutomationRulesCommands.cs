using System.Collections.Generic;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands
{
    /// <summary>
    /// Request to upsert an automation rule.
    /// </summary>
    public record AutomationRuleUpsertRequest(string RuleJson);

    /// <summary>
    /// Response for a successful automation rule upsert.
    /// </summary>
    public record AutomationRuleUpsertResponse(string Id);

    /// <summary>
    /// Response containing all stored automation rules.
    /// </summary>
    public record AutomationRuleListResponse(IReadOnlyList<AutomationRule> Rules);

    /// <summary>
    /// Request to delete an automation rule by identifier.
    /// </summary>
    public record AutomationRuleDeleteRequest(string Id);

    /// <summary>
    /// Response signalling the outcome of a delete operation.
    /// </summary>
    public record AutomationRuleDeleteResponse(string Id, bool Deleted);
}
