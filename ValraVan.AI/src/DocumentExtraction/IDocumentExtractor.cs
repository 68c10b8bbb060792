namespace ValraVan.AI.DocumentExtraction;

/// <summary>
/// Interface for document extraction services that extract text and structured content from various document formats.
/// </summary>
public interface IDocumentExtractor
{
    /// <summary>
    /// Extract content from a document at a URL.
    /// </summary>
    /// <param name="url">URL of the document (supports http/https, and file:// in test mode)</param>
    /// <param name="options">Extraction options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Extraction result containing text, chunks, and metadata</returns>
    Task<DocumentExtractionResult> ExtractFromUrlAsync(string url, DocumentExtractionOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Extract content from a document stream.
    /// </summary>
    /// <param name="content">Document content stream</param>
    /// <param name="filename">Filename with extension to determine document format</param>
    /// <param name="options">Extraction options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Extraction result containing text, chunks, and metadata</returns>
    Task<DocumentExtractionResult> ExtractFromStreamAsync(Stream content, string filename, DocumentExtractionOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Chunk a document stream into semantic chunks without full extraction.
    /// </summary>
    /// <param name="content">Document content stream</param>
    /// <param name="filename">Filename with extension to determine document format</param>
    /// <param name="options">Chunking options</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of document chunks</returns>
    Task<IReadOnlyList<DocumentChunk>> ChunkAsync(Stream content, string filename, ChunkingOptions? options = null, CancellationToken ct = default);

    /// <summary>
    /// Returns the service/provider name for logging and diagnostics.
    /// </summary>
    string GetServiceName();
}
