using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GoogleDrive.Commands;

/// <summary>Reads metadata of a file by ID from Google Drive.</summary>
public sealed class GDriveReadCommand : IPluginCommand
{
    public string PluginName => "gdrive";
    public string OperationName => "read";

    public required string FileId { get; init; }
    public required ScopeContext Context { get; init; }

    // Response: JsonDocument - Google Drive file metadata (id, name, mimeType, modifiedTime, size, owners, webViewLink, description, parents)
    public JsonDocument? Response { get; internal set; }
}
