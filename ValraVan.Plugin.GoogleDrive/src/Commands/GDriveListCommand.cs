using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GoogleDrive.Commands;

/// <summary>Lists files and folders within a specific Google Drive folder.</summary>
public sealed class GDriveListCommand : IPluginCommand
{
    public string PluginName => "gdrive";
    public string OperationName => "list";

    /// <summary>
    /// "root" targets the top of the user's drive.
    /// </summary>
    public string FolderId { get; init; } = "root";
    /// <summary>
    /// Same default of 20 the resolver applies when pageSize is absent.
    /// </summary>
    public int PageSize { get; init; } = 20;
    public string? PageToken { get; init; }
    public required ScopeContext Context { get; init; }

    // Response: GDriveCollectionResponse (Items contains JsonDocument per file entry)
    public GDriveCollectionResponse? Response { get; internal set; }
}
