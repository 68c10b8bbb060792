/*
 * Fetches one file's metadata, limited by the fields parameter to the listed properties, using a
 * client built for the command's scope context. The status check runs before the body is parsed
 * into the Response document.
 */
using Dispatch;
using ValraVan.Plugin.GoogleDrive.Commands;
using ValraVan.SharedKernel;

namespace ValraVan.Plugin.GoogleDrive.Handlers;

public sealed class GDriveReadHandler(GDriveClientFactory clients)
    : ISendHandler<GDriveReadCommand>
{
    public async Task HandleAsync(GDriveReadCommand message, CancellationToken ct)
    {
        HttpClient http = await clients.CreateAsync(message.Context, ct);
        HttpResponseMessage resp = await http.GetAsync(
            $"/drive/v3/files/{Uri.EscapeDataString(message.FileId)}?fields=id,name,mimeType,modifiedTime,size,owners,webViewLink,description,parents",
            ct);
        await GoogleDrivePlugin.EnsureSuccessAsync(resp, ct);
        message.Response = SafeJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }
}
