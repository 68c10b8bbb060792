/*
 * Handles export and list commands by sending the same Drive v3 requests as the plugin, using a
 * client from GDriveClientFactory. Each handler stores its result on message.Response instead of
 * returning it. Failures are raised through the shared EnsureSuccessAsync.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dispatch;
using Microsoft.Extensions.Logging;
using ValraVan.Plugin.SDK;
using ValraVan.Plugin.GoogleDrive.Commands;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GoogleDrive.Handlers;

public sealed class GDriveExportHandler : ISendHandler<GDriveExportCommand>
{
    private readonly GDriveClientFactory _clients;
    public GDriveExportHandler(GDriveClientFactory clients) { _clients = clients; }

    public async Task HandleAsync(GDriveExportCommand message, CancellationToken ct)
    {
        var client = await _clients.CreateAsync(message.Context, ct);
        var url = $"/drive/v3/files/{Uri.EscapeDataString(message.FileId)}/export?mimeType={Uri.EscapeDataString(message.ExportMimeType)}";
        using var resp = await client.GetAsync(url, ct);
        await GoogleDrivePlugin.EnsureSuccessAsync(resp, ct);
        var content = await resp.Content.ReadAsStringAsync(ct);
        // Content is cut at 50,000 characters. ContentLength keeps the full character count, and
        // Truncated records whether the cut happened.
        var truncated = content.Length > 50000;
        message.Response = new GDriveContentResponse
        {
            FileId = message.FileId, ContentLength = content.Length,
            Content = truncated ? content[..50000] + "\n...(truncated)" : content,
            Truncated = truncated,
        };
    }
}

public sealed class GDriveListHandler : ISendHandler<GDriveListCommand>
{
    private readonly GDriveClientFactory _clients;
    public GDriveListHandler(GDriveClientFactory clients) { _clients = clients; }

    public async Task HandleAsync(GDriveListCommand message, CancellationToken ct)
    {
        var client = await _clients.CreateAsync(message.Context, ct);
        // FolderId is used as given, with no "root" default, and is quoted and escaped for the
        // query. Trashed items are excluded and folders sort first.
        var q = $"'{GoogleDrivePlugin.EscapeQueryValue(message.FolderId)}' in parents and trashed = false";
        // An empty or null page token is left out of the URL.
        var url = $"/drive/v3/files?q={Uri.EscapeDataString(q)}&pageSize={message.PageSize}&fields=files(id,name,mimeType,modifiedTime,size),nextPageToken&orderBy=folder,name" +
                  (!string.IsNullOrEmpty(message.PageToken) ? $"&pageToken={Uri.EscapeDataString(message.PageToken)}" : "");
        using var resp = await client.GetAsync(url, ct);
        await GoogleDrivePlugin.EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = SafeJson.Parse(json);
        var root = doc.RootElement;
        // Each file is copied into its own JsonDocument so it survives disposal of the response
        // document when this method ends. TotalCount is the size of this page only.
        var items = root.TryGetProperty("files", out var f) ? f.EnumerateArray().Select(x => SafeJson.Parse(x.GetRawText())).ToList() : new System.Collections.Generic.List<JsonDocument>();
        string? nextPageToken = root.TryGetProperty("nextPageToken", out var npt) ? npt.GetString() : null;
        message.Response = new GDriveCollectionResponse { Items = items, TotalCount = items.Count, NextPageToken = nextPageToken };
    }
}
