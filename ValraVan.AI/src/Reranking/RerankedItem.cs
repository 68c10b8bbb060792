namespace ValraVan.AI.Reranking;

/// <summary>
/// A single reranked result item: its index into the original candidates list,
/// cross-encoder relevance score (higher = more relevant), and raw text content.
/// </summary>
public sealed record RerankedItem(int Index, float Score, string Text);
