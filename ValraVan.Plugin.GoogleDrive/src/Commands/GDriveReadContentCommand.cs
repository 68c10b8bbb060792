using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GoogleDrive.Commands;

/// <summary>Downloads a file's raw content as a string (truncated at 50,000 characters for preview).</summary>
public sealed class GDriveReadContentCommand : IPluginCommand
{
    /// <summary>
    /// Handled by GDriveReadContentHandler, which also rejects files whose declared size exceeds 5
    /// MB.
    /// </summary>
    public string PluginName => "gdrive";
    public string OperationName => "read_content";

    public required string FileId { get; init; }
    public required ScopeContext Context { get; init; }

    // Response: GDriveContentResponse (FileId, ContentLength, Content, Truncated)
    public GDriveContentResponse? Response { get; internal set; }
}
