namespace ValraVan.AI.DocumentExtraction;

/// <summary>Options of a document extraction.</summary>
/// <param name="Chunking">How to split the text into chunks; null for no chunks.</param>
public sealed record DocumentExtractionOptions(ChunkingOptions? Chunking = null);

/// <summary>Text, chunks and metadata extracted from a document.</summary>
public sealed record DocumentExtractionResult(
    string Text,
    IReadOnlyList<DocumentChunk> Chunks,
    IReadOnlyDictionary<string, string> Metadata);

/// <summary>How a document is split into chunks.</summary>
/// <param name="MaxChunkSize">Maximum chunk length in characters.</param>
/// <param name="Overlap">Characters shared by consecutive chunks.</param>
public sealed record ChunkingOptions(int MaxChunkSize = 1000, int Overlap = 100);

/// <summary>One chunk of a document's text and where it starts in that text.</summary>
public sealed record DocumentChunk(int Index, string Text, int StartOffset);
