using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GoogleDrive.Commands;

/// <summary>Exports a Google Workspace document to the requested MIME type.</summary>
public sealed class GDriveExportCommand : IPluginCommand
{
    public string PluginName => "gdrive";
    public string OperationName => "export";

    public required string FileId { get; init; }
    /// <summary>
    /// Default export format when none is given.
    /// </summary>
    public string ExportMimeType { get; init; } = "text/plain";
    public required ScopeContext Context { get; init; }

    // Response: GDriveContentResponse
    public GDriveContentResponse? Response { get; internal set; }
}
