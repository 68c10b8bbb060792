/*
 * Defines how an agent lists the tools it can call and runs one by name with a parameter
 * dictionary, getting back response text, a success flag, an error and the elapsed milliseconds.
 */
namespace ValraVan.Application.Abstractions
{
    public class AgentToolDefinition
    {
        public string Name { get; init; } = "";
        public string Description { get; init; } = "";
    }

    public class AgentToolCallResult
    {
        public string Response { get; init; } = "";
        public bool Success { get; init; }
        public string Error { get; init; }
        public long DurationMs { get; init; }
    }

    /// <summary>
    /// Implementers that do not override token reporting get a default body that completes at once
    /// and records nothing.
    /// </summary>
    public interface IAgentToolBridge
    {
        Task<AgentToolCallResult> ExecuteToolAsync(
            string toolName,
            Dictionary<string, object> parameters,
            CancellationToken cancellationToken = default);

        IReadOnlyList<AgentToolDefinition> GetAvailableTools();

        /// <summary>Report real token usage after a tool call completes.</summary>
        Task ReportTokenUsageAsync(int inputTokens, int outputTokens, CancellationToken cancellationToken = default)
            => Task.CompletedTask;
    }
}
