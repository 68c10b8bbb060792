namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// One chunk of an artifact's text: embedded as its own vector point keyed by ChunkIndex.
/// </summary>
public class ChunkInfo
{
    public int ChunkIndex { get; init; }
    public string Content { get; init; } = string.Empty;
    public string ChunkLabel { get; init; } = string.Empty;
    public string? ChunkTag { get; init; }
}
