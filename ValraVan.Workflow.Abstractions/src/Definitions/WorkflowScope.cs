namespace ValraVan.Workflow.Abstractions;

/// <summary>Definition and automation-rule scopes shared by every tenant.</summary>
public static class WorkflowScope
{
    /// <summary>The tenant id the product's own (platform) definitions and rules are stored under.</summary>
    public const string Platform = "__platform__";
}
