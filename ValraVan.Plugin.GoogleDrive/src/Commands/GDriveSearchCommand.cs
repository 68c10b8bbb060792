using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GoogleDrive.Commands;

/// <summary>Searches Google Drive for files matching a query.</summary>
public sealed class GDriveSearchCommand : IPluginCommand
{
    public string PluginName => "gdrive";
    public string OperationName => "search";

    public required string Query { get; init; }
    /// <summary>
    /// Passed unchecked into the request URL; resolver default is 20.
    /// </summary>
    public int PageSize { get; init; } = 20;
    public string? PageToken { get; init; }
    /// <summary>
    /// When set, the search also filters to this exact MIME type.
    /// </summary>
    public string? MimeType { get; init; }
    public required ScopeContext Context { get; init; }

    // Response: GDriveCollectionResponse (Items contains JsonDocument per file entry)
    public GDriveCollectionResponse? Response { get; internal set; }
}
