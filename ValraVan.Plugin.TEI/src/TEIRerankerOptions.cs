namespace ValraVan.Plugin.TEI;

/// <summary>
/// Settings for the cross-encoder reranker served by a TEI server (<c>Plugins:TEI:RerankEndpoint</c>
/// and <c>Plugins:TEI:RerankModel</c>).
/// </summary>
public class TEIRerankerOptions
{
    /// <summary>Base URI of the reranking TEI server; its <c>/rerank</c> route is called.</summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>The reranker model the server runs; TEI serves one model, so this names it in errors.</summary>
    public string ModelName { get; set; } = "BAAI/bge-reranker-base";
}
