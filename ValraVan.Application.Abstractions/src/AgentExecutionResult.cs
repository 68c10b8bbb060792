/*
 * Carries the outcome of one agent run: status text, tool-call and token counts, synthesis text,
 * error text and elapsed time.
 */
namespace ValraVan.Application.Abstractions
{
    public class AgentExecutionResult
    {
        public string Status { get; init; } = "";
        public int ToolCallCount { get; init; }
        public int TokensUsed { get; init; }
        public string Synthesis { get; init; }
        public string Error { get; init; }
        public TimeSpan Duration { get; init; }
    }
}
