namespace ValraVan.Application.Abstractions;

/// <summary>Read model of the egress agent pool.</summary>
public record PoolStatus(int Available, int Borrowed, int ApiActive, int ApiPoolSize, IReadOnlyList<PoolAgentSummary> Agents);

/// <summary>Read model of one pool agent.</summary>
public record PoolAgentSummary(string AgentId, string Kind, decimal TierWeight, string Role, string Status, bool Borrowable, string? CurrentBorrower);

/// <summary>Admin sweeper result — re-derives embeddings for rows delivered before Embeddings shipped.</summary>
/// <param name="Processed">Rows whose embedding was re-derived.</param>
/// <param name="Errors">Rows that could not be processed.</param>
/// <param name="Remaining">Rows still unsearchable because the batch hit the safety cap — re-run while &gt; 0 to finish.</param>
/// <param name="ResumeFromPage">
/// The inbox page index to pass back as <c>resumeFromPage</c> to continue the sweep; null when there is no page to
/// resume from.
/// </param>
public sealed record EmbeddingSweepResult(int Processed, int Errors, int Remaining, int? ResumeFromPage = null)
{
    /// <summary>True when the row-safety cap stopped the sweep before the cursor was exhausted.</summary>
    public bool Truncated => Remaining > 0;

    /// <summary>
    /// Shared zero result with nothing processed and no errors. Remaining is 0, so Truncated is
    /// false and callers should not re-run, and ResumeFromPage stays null. The same instance comes
    /// back on every read, and it compares by value.
    /// </summary>
    public static EmbeddingSweepResult Empty { get; } = new(0, 0, 0);
}
