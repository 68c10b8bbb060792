using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

#region Request / Response structures

/// <summary>Request to publish a plugin validation-rule bundle.</summary>
public record ValidationRulePublishRequest(string RuleJson);

/// <summary>Response with the published version and any lint findings.</summary>
public record ValidationRulePublishResponse(
    bool                    Published,
    int                     Version,
    IReadOnlyList<string>   LintFindings);

/// <summary>Request to list the published validation rules.</summary>
public record ValidationRuleListRequest(string PluginKey);

/// <summary>One published rule, flattened for the list response.</summary>
public record ValidationRuleListItem(
    string Code,
    int    Version,
    string Target,
    string Kind,
    string Severity,
    string Condition);

/// <summary>Response holding the published rule set.</summary>
public record ValidationRuleListResponse(IReadOnlyList<ValidationRuleListItem> Rules);

/// <summary>Request to dry-run a rule against the current geometry.</summary>
public record ValidationRuleDryRunRequest(string RuleCode, string RuleJson, int Limit = 500);

#endregion
