/*
 * Lists the embedding providers read from Embeddings:Provider, defaulting to onnx for a standalone
 * host and tei otherwise.
 */
namespace ValraVan.Hosting;

/// <summary>
/// The embedding provider choices.
/// </summary>
public static class EmbeddingDriver
{
    public const string Capability = "Embeddings";
    public const string Key = "Embeddings:Provider";
    public const string Onnx = "onnx";
    public const string Tei = "tei";

    public static string DefaultFor(bool isStandalone) => isStandalone ? Onnx : Tei;
}
