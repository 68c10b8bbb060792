namespace ValraVan.Workflow.Abstractions;

/// <summary>Severity of a definition lint finding.</summary>
public enum LintSeverity
{
    /// <summary>Blocks the append (boot validation, architecture §3.6).</summary>
    Error,
    /// <summary>
    /// Reported but does not block the append.
    /// </summary>
    Warning
}
