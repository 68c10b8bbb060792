/*
 * Maps an operation name and its JSON parameters to one of the Google Drive command objects,
 * copying the caller's scope context onto each. The handlers take these commands and write their
 * results into the command's Response.
 */
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;

namespace ValraVan.Plugin.GoogleDrive.Commands;

public sealed class GDriveCommandResolver : IPluginCommandResolver
{
    /// <summary>
    /// This is the same value that every command created here reports as its own PluginName.
    /// </summary>
    public string PluginName => "gdrive";

    /// <summary>
    /// Required keys (q, fileId) are read with GetProperty, which throws KeyNotFoundException when
    /// they are absent, while optional keys fall back to null or a default. For example, a list
    /// call with {} gets FolderId "root" and PageToken null, and an export with only fileId gets
    /// text/plain. "list" and "folder_list" build the same command. Any other name returns null
    /// rather than throwing.
    /// </summary>
    public IPluginCommand? TryCreate(string operationName, System.Text.Json.JsonElement parameters, ScopeContext context) => operationName switch
    {
        "search" => new GDriveSearchCommand
        {
            Query = parameters.GetProperty("q").GetString()!,
            PageToken = parameters.TryGetProperty("pageToken", out var pt) ? pt.GetString() : null,
            PageSize = JsonParameters.Number(parameters, "pageSize", 20),
            MimeType = parameters.TryGetProperty("mimeType", out var mt) ? mt.GetString() : null,
            Context = context
        },
        "read" => new GDriveReadCommand
        {
            FileId = parameters.GetProperty("fileId").GetString()!,
            Context = context
        },
        "read_content" => new GDriveReadContentCommand
        {
            FileId = parameters.GetProperty("fileId").GetString()!,
            Context = context
        },
        "list" or "folder_list" => new GDriveListCommand
        {
            FolderId = parameters.TryGetProperty("folderId", out var fId) ? fId.GetString()! : "root",
            PageSize = JsonParameters.Number(parameters, "pageSize", 20),
            PageToken = parameters.TryGetProperty("pageToken", out var pt) ? pt.GetString() : null,
            Context = context
        },
        "export" => new GDriveExportCommand
        {
            FileId = parameters.GetProperty("fileId").GetString()!,
            ExportMimeType = parameters.TryGetProperty("exportMimeType", out var mt) ? mt.GetString()! : "text/plain",
            Context = context
        },
        _ => null
    };
}
