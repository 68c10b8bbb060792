using System.Collections.Concurrent;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Pairs prompts sent to bridge agents with the <c>prompt_result</c> frames that answer them, by
/// correlation (request) id.
/// </summary>
public sealed class BridgePromptCorrelator
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<BridgePromptCompletion>> _pending = new(StringComparer.Ordinal);

    /// <summary>Starts waiting for <paramref name="correlationId"/>; the task completes when the answer arrives.</summary>
    public Task<BridgePromptCompletion> RegisterAsync(string correlationId)
        => _pending.GetOrAdd(correlationId,
            _ => new TaskCompletionSource<BridgePromptCompletion>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;

    /// <summary>Hands <paramref name="completion"/> to the waiter of <paramref name="correlationId"/>; false when none waits.</summary>
    public bool TryComplete(string correlationId, BridgePromptCompletion completion)
        => _pending.TryRemove(correlationId, out var waiter) && waiter.TrySetResult(completion);

    /// <summary>Stops waiting for <paramref name="correlationId"/>.</summary>
    public void Forget(string correlationId) => _pending.TryRemove(correlationId, out _);
}

/// <summary>A bridge agent's answer to a correlated prompt.</summary>
public sealed record BridgePromptCompletion(string Status, string? Text, string? Error);
