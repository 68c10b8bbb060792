/*
 * Carries one artifact's text and its chunking settings as a worker command. Each instance gets
 * its own GUID id unless one is supplied, and only CorrelationId can change after initialization.
 */
using Dispatch;

namespace ValraVan.Application.Pipeline.Workers;

// ============================================================================
// Commands (Worker inputs)
// ============================================================================

[Command]
public class ChunkContentCommand
{
    public string CommandId { get; init; } = Guid.NewGuid().ToString();
    public string? CorrelationId { get; set; }
    public string ArtifactId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public string ContentType { get; init; } = "text";
    public string Strategy { get; init; } = "Sentence";
    /// <summary>
    /// Defaults to 512, with Overlap at 50, when the sender sets neither.
    /// </summary>
    public int ChunkSize { get; init; } = 512;
    public int Overlap { get; init; } = 50;
    public byte Priority { get; init; } = 5;
}
