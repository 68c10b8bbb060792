namespace ValraVan.Plugin.TEI;

/// <summary>
/// Settings for embeddings served by a text-embeddings-inference (TEI) server, bound from
/// <c>Plugins:TEI</c>.
/// </summary>
public class TEIOptions
{
    /// <summary>Base URI of the TEI server; its <c>/embed</c> route is called.</summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>Timeout of the embedding client, in seconds.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>The model the server runs, reported through <c>GetModelName()</c>.</summary>
    public string Model { get; set; } = "sentence-transformers/all-MiniLM-L6-v2";

    /// <summary>Width of the vectors the served model returns.</summary>
    public int Dimension { get; set; } = 384;
}
