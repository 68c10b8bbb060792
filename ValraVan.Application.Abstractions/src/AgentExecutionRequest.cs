/*
 * Groups one agent run's inputs as init-only properties, fixed once the object is built.
 */
namespace ValraVan.Application.Abstractions;

public class AgentExecutionRequest
{
    public string FocusKey { get; init; } = "";
    public string AgentId { get; init; } = "";
    public string Instruction { get; init; } = "";
    public string ModelTier { get; init; } = "Sonnet";
    /// <summary>
    /// The only property left null when not set.
    /// </summary>
    public string? SystemPrompt { get; init; }
    public int MaxToolCalls { get; init; } = 50;
    public int TimeoutMs { get; init; } = 300_000;  // 5 minutes default
}
