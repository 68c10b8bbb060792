namespace ValraVan.Workflow.Infrastructure.Postgres;

/// <summary>One row of the <c>process_definition</c> table — one appended version of a definition.</summary>
public sealed class WorkflowDefinitionRow
{
    /// <summary>The owning tenant (or definition scope).</summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>The definition key.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>The version number, 1-based and growing.</summary>
    public int Version { get; set; }

    /// <summary>Whether this version retires the definition.</summary>
    public bool Retired { get; set; }

    /// <summary>The serialized <c>WorkflowDefinition</c>.</summary>
    public string DefinitionJson { get; set; } = string.Empty;

    /// <summary>When the version was appended (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
