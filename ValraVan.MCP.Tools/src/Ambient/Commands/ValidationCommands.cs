namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>Typed response for <c>validation-rule.dryrun</c>.</summary>
public record ValidationRuleDryRunResponse(
    string RuleCode,
    int Swept,
    int Applicable,
    int Violated,
    IReadOnlyList<string> Samples,
    IReadOnlyList<string> LintFindings);

/// <summary>
/// <c>validation-rule.lint-rego</c> request: the Rego source's rule code.
/// </summary>
public record ValidationRuleCodeRequest(string RuleCode);

/// <summary><c>validation.version-status</c> request: work unit + line.</summary>
public record VersionStatusRequest(string WorkUnit, string Line = "main");
