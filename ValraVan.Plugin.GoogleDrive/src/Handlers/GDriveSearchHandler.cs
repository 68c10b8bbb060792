/*
 * Builds a Drive full-text query from the command, sends it with paging and field selection, and
 * turns each returned file into its own JsonDocument in a GDriveCollectionResponse.
 */
using Dispatch;
using ValraVan.Plugin.GoogleDrive.Commands;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GoogleDrive.Handlers;

public sealed class GDriveSearchHandler(GDriveClientFactory clients)
    : ISendHandler<GDriveSearchCommand>
{
    public async Task HandleAsync(GDriveSearchCommand message, CancellationToken ct)
    {
        HttpClient http = await clients.CreateAsync(message.Context, ct);
        // Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        // not doubled again. For example, it's becomes fullText contains 'it\'s'.
        string query = $"fullText contains '{message.Query.Replace("\\", "\\\\").Replace("'", "\\'")}'";
        if (!string.IsNullOrEmpty(message.MimeType))
            query += $" and mimeType='{message.MimeType.Replace("\\", "\\\\").Replace("'", "\\'")}'";
        // The whole query is URL-escaped once, and pageToken is appended only when non-empty.
        string path = $"/drive/v3/files?q={Uri.EscapeDataString(query)}&pageSize={message.PageSize}" +
            "&fields=files(id,name,mimeType,modifiedTime,size,owners,webViewLink),nextPageToken" +
            (!string.IsNullOrEmpty(message.PageToken) ? $"&pageToken={Uri.EscapeDataString(message.PageToken)}" : "");
        HttpResponseMessage resp = await http.GetAsync(path, ct);
        await GoogleDrivePlugin.EnsureSuccessAsync(resp, ct);
        System.Text.Json.JsonElement root = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct)).RootElement;
        // Each file element is re-parsed from its raw text into an independent document. A body
        // without files yields an empty list.
        List<System.Text.Json.JsonDocument> items = root.TryGetProperty("files", out System.Text.Json.JsonElement files)
            ? [.. files.EnumerateArray().Select(f => SafeJson.Parse(f.GetRawText()))]
            : [];
        string? nextPageToken = root.TryGetProperty("nextPageToken", out var pt) ? pt.GetString() : null;
        // TotalCount counts only the items on this page.
        message.Response = new GDriveCollectionResponse { Items = items, TotalCount = items.Count, NextPageToken = nextPageToken };
    }
}
