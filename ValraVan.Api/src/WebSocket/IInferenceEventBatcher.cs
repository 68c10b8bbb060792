namespace ValraVan.Api.WebSocket;

/// <summary>
/// Coalesces streamed <c>text_delta</c> tokens per (focus, agent, run) into one stored and
/// broadcast event per flush.
/// </summary>
public interface IInferenceEventBatcher : IDisposable
{
    /// <summary>Appends <paramref name="text"/> to the buffer of the (focus, agent, run).</summary>
    void Buffer(string focusKey, string agentId, string? runId, string? text);

    /// <summary>Stores and broadcasts what the buffer holds now, so later events follow it in order.</summary>
    Task FlushAsync(string focusKey, string agentId, string? runId);
}
