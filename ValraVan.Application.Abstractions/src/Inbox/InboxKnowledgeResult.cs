namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>CraftSchematic 注入辩论前的经验检索快照。</summary>
public sealed record InboxKnowledgeResult(
    IReadOnlyList<InboxRelatedExperience> Related,
    string Note);
