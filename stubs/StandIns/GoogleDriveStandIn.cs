// Stand-in for the Google Drive v3 API as 047 (GoogleDrivePlugin and its typed handlers) calls it.
// Not the real server: files live in memory. Files get in the way a user puts them in Drive, by the
// simple upload call: POST /upload/drive/v3/files?uploadType=media&name=…[&mimeType=…][&parents=…]
// with the content as the body (mimeType names the stored type, e.g. a Google Doc, when it differs
// from the body's Content-Type). Every call needs a bearer token (any is accepted). The plugin calls
// absolute paths (/drive/v3/…), so this group sits at the root.
// - GET /drive/v3/files?q=&pageSize=&pageToken= — q: clauses joined by "and": fullText contains 'x',
//   mimeType='x', 'folder' in parents, trashed = false
// - GET /drive/v3/files/{id} (metadata), /drive/v3/files/{id}?alt=media (the bytes)
// - GET /drive/v3/files/{id}/export?mimeType= (a Google Doc as text/plain or text/html)
// Settings: Plugins:GoogleDrive:Enabled=true, Plugins:GoogleDrive:ApiBaseUrl=http://127.0.0.1:{port};
// the token is the gdrive plugin credential accessToken (PUT /api/plugins/gdrive/credentials).
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static ValraVan.StandIns.StandInServer;

namespace ValraVan.StandIns;

public static class GoogleDriveStandIn
{
    private sealed record DriveFile(string Id, string Name, string MimeType, string Parent, DateTime Modified, byte[] Content, string Owner);

    public static void MapGoogleDrive(this WebApplication app)
    {
        var files = new ConcurrentDictionary<string, DriveFile>();
        var drive = app.MapGroup("").RequireBearer(GoogleError(401, "Request is missing required authentication credential."));

        drive.MapPost("/upload/drive/v3/files", async (HttpRequest request, string? name, string? mimeType, string? parents) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            var file = new DriveFile(Guid.NewGuid().ToString("N")[..16], name ?? "Untitled",
                mimeType ?? request.ContentType?.Split(';')[0] ?? "application/octet-stream", parents ?? "root", DateTime.UtcNow, body.ToArray(), Bearer(request)!);
            files[file.Id] = file;
            return Results.Json(Metadata(file, request));
        });

        drive.MapGet("/drive/v3/files", (HttpRequest request, string? q, int? pageSize, string? pageToken) =>
        {
            var clauses = Regex.Split(q ?? "", @"\s+and\s+", RegexOptions.IgnoreCase).Where(c => c.Length > 0).ToList();
            var hits = files.Values.Where(f => clauses.All(c => Matches(f, c))).OrderBy(f => f.MimeType != "application/vnd.google-apps.folder").ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var skip = int.TryParse(pageToken, out var s) ? s : 0;
            var size = Math.Clamp(pageSize ?? 100, 1, 1000);
            var page = new JsonObject { ["files"] = new JsonArray(hits.Skip(skip).Take(size).Select(f => (JsonNode)Metadata(f, request)).ToArray()) };
            if (skip + size < hits.Count) page["nextPageToken"] = (skip + size).ToString();
            return Results.Json(page);
        });

        drive.MapGet("/drive/v3/files/{id}", (HttpRequest request, string id, string? alt) =>
            !files.TryGetValue(id, out var file) ? GoogleError(404, $"File not found: {id}.")
            : alt == "media" ? file.MimeType.StartsWith("application/vnd.google-apps.", StringComparison.Ordinal)
                ? GoogleError(403, "Only files with binary content can be downloaded. Use Export with Docs Editors files.")
                : Results.Bytes(file.Content, file.MimeType)
            : Results.Json(Metadata(file, request)));

        drive.MapGet("/drive/v3/files/{id}/export", (string id, string? mimeType) =>
        {
            if (!files.TryGetValue(id, out var file)) return GoogleError(404, $"File not found: {id}.");
            if (!file.MimeType.StartsWith("application/vnd.google-apps.", StringComparison.Ordinal))
                return GoogleError(403, "Export only supports Docs Editors files.");
            var text = Encoding.UTF8.GetString(file.Content);
            return mimeType switch
            {
                "text/plain" => Results.Text(text, "text/plain"),
                "text/html" => Results.Text($"<html><body><p>{WebUtility.HtmlEncode(text).Replace("\n", "</p><p>")}</p></body></html>", "text/html"),
                _ => GoogleError(400, $"The requested conversion is not supported: {mimeType}."),
            };
        });
    }

    /// <summary>One query clause against one file; an unknown clause matches nothing.</summary>
    private static bool Matches(DriveFile file, string clause)
    {
        var m = Regex.Match(clause.Trim(), @"^(?:fullText contains '(.*)'|mimeType\s*=\s*'(.*)'|'(.*)' in parents|trashed\s*=\s*false)$", RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        string Value(int group) => m.Groups[group].Value.Replace("\\'", "'").Replace("\\\\", "\\");
        if (m.Groups[1].Success)
            return (file.Name + " " + Encoding.UTF8.GetString(file.Content)).Contains(Value(1), StringComparison.OrdinalIgnoreCase);
        if (m.Groups[2].Success) return file.MimeType == Value(2);
        return !m.Groups[3].Success || file.Parent == Value(3);
    }

    /// <summary>A file's metadata; its owner is the token that uploaded it ("me" for that token).</summary>
    private static JsonObject Metadata(DriveFile file, HttpRequest request) => new()
    {
        ["id"] = file.Id,
        ["name"] = file.Name,
        ["mimeType"] = file.MimeType,
        ["modifiedTime"] = file.Modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        ["size"] = file.Content.Length.ToString(),
        ["parents"] = new JsonArray(file.Parent),
        ["owners"] = new JsonArray(new JsonObject { ["me"] = file.Owner == Bearer(request) }),
        ["webViewLink"] = $"{request.Scheme}://{request.Host}/file/d/{file.Id}/view",
    };
}
