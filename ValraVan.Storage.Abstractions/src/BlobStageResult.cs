/*
 * Positional record for a staged blob: its stage id, temporary path, size, content type and
 * checksum.
 */
namespace ValraVan.Storage.Abstractions;

public record BlobStageResult(
    string StageId, 
    string TemporaryPath, 
    long Size, 
    string ContentType, 
    string Checksum);
