namespace ValraVan.AI.Embeddings;

/// <summary>
/// Service interface for chat completion operations.
/// Supports both free-form text completion and structured JSON output.
/// </summary>
public interface IChatService
{
    /// <summary>
    /// Model identifier for the underlying chat LLM.
    /// </summary>
    string ModelName { get; }

    /// <summary>
    /// Generate a chat completion from the given request.
    /// </summary>
    /// <param name="request">Chat request with messages and options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Chat response with generated content</returns>
    Task<ChatResponse> ChatAsync(ChatRequest request, CancellationToken ct = default);

    /// <summary>
    /// Generate a structured JSON response from the given prompt.
    /// If the LLM fails to produce valid JSON, one retry will be attempted.
    /// </summary>
    /// <typeparam name="T">Target type for deserialization</typeparam>
    /// <param name="request">Chat request with messages and options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Deserialized object of type T</returns>
    /// <exception cref="InvalidOperationException">Thrown if JSON parsing fails after retry</exception>
    Task<T> ChatStructuredAsync<T>(ChatRequest request, CancellationToken ct = default) where T : class;
}
