namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Agent-side related-knowledge query seam: gathers a thread's projected ticket
/// fields (aggregate_fields_json) plus recent UserMessage exchanges RETURNING messages and
/// runs ONE related-knowledge query. Null = provider/infra failure — failure-honest degrade
/// path reports IsAvailable=false upward (no valid synthetic "nothing beat the relevance
/// floor" envelope, per Fix A). "This provider" resolution lives in the implementation, NOT
/// in the query — see the wiring's inline comment for why.
/// </summary>
public interface IInboxRelatedKnowledge
{
    /// <summary>
    /// A null result means the lookup itself failed; limit caps how many results come back.
    /// </summary>
    Task<InboxKnowledgeResult?> FindForThreadAsync(string aggregateKey, string? text, int limit, CancellationToken cancellationToken = default);
}
