namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// A user-defined tool: a pipeline of steps with optional input/output schemas, stored as JSON.
/// </summary>
public class ToolDefinitionEntity
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PipelineJson { get; set; } = string.Empty;
    public string? InputSchemaJson { get; set; }
    public string? OutputSchemaJson { get; set; }
    public string? Example { get; set; }
    public string Category { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int UsageCount { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
