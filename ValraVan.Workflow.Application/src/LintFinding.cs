using ValraVan.Workflow.Abstractions;

namespace ValraVan.Workflow.Application;

/// <summary>One workflow definition lint finding: how serious it is, a stable rule code and a readable message.</summary>
/// <param name="Severity">An error blocks a publish; a warning is reported only.</param>
/// <param name="Code">The stable rule code, e.g. <c>no-terminal</c>.</param>
/// <param name="Message">What is wrong and why it matters.</param>
public sealed record LintFinding(LintSeverity Severity, string Code, string Message);
