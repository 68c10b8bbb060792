namespace ValraVan.Application.Abstractions;

/// <summary>A stored dynamic tool: a named pipeline with its schemas and usage count.</summary>
public sealed record ToolDefinitionRecord
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string PipelineJson { get; init; } = "";
    public string? InputSchemaJson { get; init; }
    public string? OutputSchemaJson { get; init; }
    public string? Example { get; init; }
    public string Category { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public int UsageCount { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}

/// <summary>One tool invocation for analytics; PreviousTool feeds the call-sequence counts.</summary>
public sealed record ToolAnalyticsRecord
{
    public string ToolName { get; init; } = "";
    public bool Success { get; init; }
    public long DurationMs { get; init; }
    public string? Error { get; init; }
    public string? Parameters { get; init; }
    public string? PreviousTool { get; init; }
    public DateTime InvokedAt { get; init; } = DateTime.UtcNow;
}
