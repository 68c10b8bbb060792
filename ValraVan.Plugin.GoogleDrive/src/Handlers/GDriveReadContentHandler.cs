/*
 * Downloads a Drive file's raw content through alt=media and returns at most its first 50,000
 * characters as a preview. Only headers are awaited first, so a declared size above 5 MB is
 * rejected with FILE_TOO_LARGE before the body is streamed. The result goes back into the
 * command's Response.
 */
using Dispatch;
using ValraVan.Plugin.GoogleDrive.Commands;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.GoogleDrive.Handlers;

public sealed class GDriveReadContentHandler(GDriveClientFactory clients)
    : ISendHandler<GDriveReadContentCommand>
{
    private const int MaxContentDownloadBytes = 5 * 1024 * 1024; // 5 MB HTTP cap

    public async Task HandleAsync(GDriveReadContentCommand message, CancellationToken ct)
    {
        // SEC: bound the download itself, not just the returned preview.
        HttpClient http = await clients.CreateAsync(message.Context, ct);
        using HttpResponseMessage resp = await http.GetAsync(
            $"/drive/v3/files/{Uri.EscapeDataString(message.FileId)}?alt=media",
            HttpCompletionOption.ResponseHeadersRead, ct);
        await GoogleDrivePlugin.EnsureSuccessAsync(resp, ct);

        // This is null when the server sends no Content-Length, and then the size check is
        // skipped.
        long? declaredLength = resp.Content.Headers.ContentLength;
        if (declaredLength is > MaxContentDownloadBytes)
            throw new PluginException(
                $"File too large ({declaredLength / 1024 / 1024}MB). Max: {MaxContentDownloadBytes / 1024 / 1024}MB.",
                "FILE_TOO_LARGE");

        using Stream body = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(body);
        // Math.Min(50_000, 5,242,880) is 50,000, so the buffer holds 50,000 characters.
        char[] buffer = new char[Math.Min(50_000, MaxContentDownloadBytes)];
        // Single read can return fewer chars than requested — loop until the buffer is full or EOF.
        int charsRead = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
        string full = new(buffer, 0, charsRead);
        // A completely filled buffer is treated as more content remaining, which adds the
        // truncation marker.
        bool truncated = charsRead == buffer.Length;

        // ContentLength prefers the header's byte count and falls back to the number of characters
        // read.
        message.Response = new GDriveContentResponse
        {
            FileId = message.FileId,
            ContentLength = declaredLength ?? charsRead,
            Content = truncated ? full + "\n...(truncated)" : full,
            Truncated = truncated
        };
    }
}
