/*
 * Runs Google Drive requests for the plugin host. OnExecuteAsync builds an authenticated
 * HttpClient from the request's credentials, picks an action name and sends the request to one
 * method per Drive v3 call. Each method reads its parameters from the request, builds a relative
 * URL with escaped values and sends a GET. EnsureSuccessAsync turns any non-success status into a
 * PluginException. Search and list return a paged collection, read returns file metadata, and
 * export and read_content return text capped at 50,000 characters. EscapeQueryValue and
 * EnsureSuccessAsync are internal static so the command handlers reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GoogleDrive;

public sealed class GoogleDrivePlugin : PluginBase
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly GoogleDrivePluginOptions _options;
    private readonly ILogger<GoogleDrivePlugin> _logger;
    /// <summary>
    /// Upper bound for read_content, checked only against the Content-Length header: 5 * 1024 *
    /// 1024 = 5,242,880 bytes.
    /// </summary>
    private const int MaxContentDownloadBytes = 5 * 1024 * 1024;

    public GoogleDrivePlugin(IHttpClientFactory httpClientFactory, IOptions<GoogleDrivePluginOptions> options, ILogger<GoogleDrivePlugin> logger)
        : base("gdrive", "Google Drive search, read, list and export via the Drive v3 API", "1.0.0")
    {
        _httpClientFactory = httpClientFactory;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Only these three map from request.Operation, so read_content, folder_list and export can be
    /// reached only through an explicit action parameter.
    /// </summary>
    public override IReadOnlyList<PluginOperation> SupportedOperations { get; }
        = new[] { PluginOperation.Search, PluginOperation.Read, PluginOperation.List };

    public override Scope DefaultScope => Scope.User;
    /// <summary>
    /// Reports healthy without contacting the Drive API.
    /// </summary>
    public override Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    protected override async Task<PluginResult> OnExecuteAsync(
        PluginRequest request, CancellationToken ct)
    {
        // The client is built before the action is resolved, so missing credentials fail first,
        // even when the action is unknown.
        var client = GetConfiguredClient(request);
        var action = ResolveAction(request);

        return action switch
        {
            "search" => await SearchAsync(client, request, ct),
            "read" => await ReadAsync(client, request, ct),
            "read_content" => await ReadContentAsync(client, request, ct),
            "list" => await ListAsync(client, request, ct),
            "folder_list" => await ListAsync(client, request, ct),
            "export" => await ExportAsync(client, request, ct),
            _ => throw new PluginException($"Unknown action: {action}. Valid: search, read, read_content, list, folder_list, export", "UNKNOWN_ACTION")
        };
    }

    private static string ResolveAction(PluginRequest request)
    {
        // An explicit "action" parameter overrides the operation and is lowercased, so "Export"
        // and "export" both match. Any operation not listed below falls back to search.
        var explicitAction = PluginBase.Get<string>(request, "action");
        if (!string.IsNullOrEmpty(explicitAction)) return explicitAction.ToLowerInvariant();
        return request.Operation switch
        {
            PluginOperation.Search => "search",
            PluginOperation.Read => "read",
            PluginOperation.List => "list",
            _ => "search"
        };
    }

    /// <summary>
    /// Escapes backslashes before quotes so the backslash added for a quote is not doubled: O'Brien
    /// becomes O\'Brien, a\b becomes a\\b, and null becomes an empty string. The result is placed
    /// inside single quotes in a Drive query.
    /// </summary>
    internal static string EscapeQueryValue(string value) =>
        (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");

    private async Task<PluginResult> SearchAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var q = PluginBase.Require<string>(request, "q");
        var pageSize = PluginBase.Get<int>(request, "pageSize", _options.DefaultPageSize);
        var pageToken = PluginBase.Get<string>(request, "pageToken");
        var mimeType = PluginBase.Get<string>(request, "mimeType");

        // The term becomes a fullText contains clause, optionally narrowed by an exact mimeType,
        // and the whole query is URL-escaped once when it is put into the URL.
        var queryParts = new System.Text.StringBuilder($"fullText contains '{EscapeQueryValue(q)}'");
        if (!string.IsNullOrEmpty(mimeType))
            queryParts.Append($" and mimeType='{EscapeQueryValue(mimeType)}'");

        // The fields parameter limits each file to the listed properties and adds the token needed
        // to fetch the next page.
        var url = $"/drive/v3/files?q={Uri.EscapeDataString(queryParts.ToString())}&pageSize={pageSize}" +
                  $"&fields=files(id,name,mimeType,modifiedTime,size,owners,webViewLink),nextPageToken" +
                  (!string.IsNullOrEmpty(pageToken) ? $"&pageToken={Uri.EscapeDataString(pageToken)}" : "");

        using var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = SafeJson.Parse(json);
        return ParseFileListResponse(doc.RootElement, pageSize);
    }

    private async Task<PluginResult> ReadAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var fileId = PluginBase.Require<string>(request, "fileId");
        // Requests metadata only, including description and parents; read_content fetches the file
        // body instead.
        var url = $"/drive/v3/files/{Uri.EscapeDataString(fileId)}?fields=id,name,mimeType,modifiedTime,size,owners,webViewLink,description,parents";
        using var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        var doc = SafeJson.Parse(json);
        return Ok(doc);
    }

    private async Task<PluginResult> ListAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var folderId = PluginBase.Get<string>(request, "folderId", "root");
        var pageSize = PluginBase.Get<int>(request, "pageSize", _options.DefaultPageSize);
        var pageToken = PluginBase.Get<string>(request, "pageToken");

        // Lists the direct children of the folder ("root" by default) and skips trashed items.
        // Results are ordered with folders first, then by name.
        var q = $"'{EscapeQueryValue(folderId)}' in parents and trashed = false";
        var url = $"/drive/v3/files?q={Uri.EscapeDataString(q)}&pageSize={pageSize}" +
                  $"&fields=files(id,name,mimeType,modifiedTime,size),nextPageToken&orderBy=folder,name" +
                  (pageToken != null ? $"&pageToken={Uri.EscapeDataString(pageToken)}" : "");

        using var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = SafeJson.Parse(json);
        return ParseFileListResponse(doc.RootElement, pageSize);
    }

    private async Task<PluginResult> ExportAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var fileId = PluginBase.Require<string>(request, "fileId");
        // Converts the file to the requested type, text/plain by default. The body is read in
        // full, content keeps at most its first 50,000 characters, and contentLength reports the
        // full character count.
        var mimeType = PluginBase.Get<string>(request, "exportMimeType", "text/plain");
        var url = $"/drive/v3/files/{Uri.EscapeDataString(fileId)}/export?mimeType={Uri.EscapeDataString(mimeType)}";
        using var resp = await client.GetAsync(url, ct);
        await EnsureSuccessAsync(resp, ct);
        var content = await resp.Content.ReadAsStringAsync(ct);
        return Ok(new { fileId, mimeType, contentLength = content.Length, content = content.Length > 50000 ? content[..50000] + "\n...(truncated)" : content });
    }

    private async Task<PluginResult> ReadContentAsync(HttpClient client, PluginRequest request, CancellationToken ct)
    {
        var fileId = PluginBase.Require<string>(request, "fileId");
        // ResponseHeadersRead returns as soon as the headers arrive, so the size check can run
        // before the body is streamed.
        using var resp = await client.GetAsync($"/drive/v3/files/{Uri.EscapeDataString(fileId)}?alt=media", HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureSuccessAsync(resp, ct);

        var contentLength = resp.Content.Headers.ContentLength;
        // When Content-Length is missing, this lifted comparison is false, so the file is streamed
        // and cut at the buffer size. For example, 6,291,456 bytes reports 6MB against a 5MB max,
        // because integer division drops fractions.
        if (contentLength > MaxContentDownloadBytes)
        {
            throw new PluginException(
                $"File too large ({contentLength / 1024 / 1_024}MB). Max: {MaxContentDownloadBytes / 1024 / 1_024}MB.",
                "FILE_TOO_LARGE");
        }

        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new System.IO.StreamReader(stream);
        // Read up to a reasonable preview size to avoid loading huge files into memory
        var buffer = new char[Math.Min(50_000, MaxContentDownloadBytes)];
        // ReadBlockAsync keeps reading until the 50,000-character buffer is full or the stream
        // ends, so a count below the buffer size means the whole body fit.
        int totalRead = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
        var text = new string(buffer, 0, totalRead);

        // A full buffer is flagged as truncated. When the header is absent, contentLength falls
        // back to the number of characters read.
        bool wasTruncated = totalRead == buffer.Length;
        return Ok(new
        {
            fileId,
            contentLength = contentLength ?? totalRead,
            content = wasTruncated ? text + "\n...(truncated)" : text
        });
    }

    /// <summary>
    /// Each file element is copied into its own JsonDocument because the caller disposes the
    /// response document on return, which would invalidate elements taken from it. The total is
    /// this page's file count, with offset 0.
    /// </summary>
    private PluginResult ParseFileListResponse(JsonElement root, int pageSize)
    {
        var files = root.TryGetProperty("files", out var f)
            ? f.EnumerateArray().Select(x => SafeJson.Parse(x.GetRawText())).ToList()
            : new List<System.Text.Json.JsonDocument>();

        var nextPageToken = root.TryGetProperty("nextPageToken", out var npt) ? npt.GetString() : null;
        return Collection(files, files.Count, 0, pageSize, nextPageToken);
    }

    /// <summary>
    /// IsValid accepts a refresh token alone, but this method still requires an access token. It
    /// then creates a client named per user id and sets the configured base address, a Bearer
    /// header and the timeout.
    /// </summary>
    private HttpClient GetConfiguredClient(PluginRequest request)
    {
        var credentials = PluginBase.GetCredentials<GoogleDriveCredentials>(request);
        if (credentials == null || !credentials.IsValid())
            throw new PluginException("No Google Drive credentials. Use plugin_credentials to configure OAuth tokens.", "CREDENTIALS_NOT_CONFIGURED");

        if (string.IsNullOrWhiteSpace(credentials.AccessToken))
        {
            _logger.LogWarning("No Google Drive access token for user {UserId}. Token refresh not yet implemented.", request.Context.UserId);
            throw new PluginException("No Google Drive access token. Token refresh not yet implemented.", "CREDENTIALS_NOT_CONFIGURED");
        }

        var client = _httpClientFactory.CreateClient($"gdrive-{request.Context.UserId}");
        client.BaseAddress = new Uri(_options.ApiBaseUrl);
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        client.Timeout = _options.Timeout;
        return client;
    }

    /// <summary>
    /// Returns on any 2xx status. Otherwise it appends error.message when the body is JSON of that
    /// shape, giving "Google Drive API 404" plus that message. Parse failures are ignored, leaving
    /// just the status code.
    /// </summary>
    internal static async Task EnsureSuccessAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = await resp.Content.ReadAsStringAsync(ct);
        var msg = $"Google Drive API {(int)resp.StatusCode}";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var m))
                msg += $": {m.GetString()}";
        }
        catch { }
        throw new PluginException(msg, "GDRIVE_ERROR");
    }
}
