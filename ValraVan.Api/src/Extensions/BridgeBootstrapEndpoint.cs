/*
 * Two anonymous GET routes return bridge install scripts, one for shell and one for PowerShell,
 * and both go through one renderer. The renderer finds a template file, fills tenant values into
 * its placeholders and returns the result as UTF-8 text. The template directory is
 * Bridge:DownloadsDir if set, else the content root's bridge-downloads folder, else the fixed
 * default path. When the template is absent, the response is a stub script with status 503 that
 * ends in an error when executed.
 */
using System.IO;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Serves the operator-facing bridge installers: bootstrap.sh / bootstrap.ps1
/// rendered from the templates in the bridge downloads directory, with the
/// tenant's public base URL, WebSocket URL and id templated in.
/// </summary>
public static class BridgeBootstrapEndpoint
{
    /// <summary>
    /// Chosen only when no directory is configured and the content-root folder does not exist; its
    /// existence is never checked, so a missing default shows up as a missing template.
    /// </summary>
    private const string DefaultDir = "/app/bridge-downloads";

    public static void MapBridgeBootstrap(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/bridge/bootstrap.sh",
                (Microsoft.Extensions.Options.IOptions<ValraVan.Ambient.Abstractions.Hosting.TenantHostingOptions> tenantOpts,
                 IConfiguration cfg,
                 IWebHostEnvironment env,
                 ILoggerFactory loggerFactory) => RenderTemplate(
                    "bridge-bootstrap.sh.tmpl",
                    "text/x-shellscript",
                    tenantOpts,
                    cfg, env,
                    loggerFactory))
            .AllowAnonymous();

        app.MapGet("/api/bridge/bootstrap.ps1",
                (Microsoft.Extensions.Options.IOptions<ValraVan.Ambient.Abstractions.Hosting.TenantHostingOptions> tenantOpts,
                 IConfiguration cfg,
                 IWebHostEnvironment env,
                 ILoggerFactory loggerFactory) => RenderTemplate(
                    "bridge-bootstrap.ps1.tmpl",
                    "text/plain",
                    tenantOpts,
                    cfg, env,
                    loggerFactory))
            .AllowAnonymous();
    }

    /// <summary>
    /// The file name picks the template, and contentType is passed through unchanged to the
    /// response.
    /// </summary>
    private static IResult RenderTemplate(
        string templateFile, string contentType,
        Microsoft.Extensions.Options.IOptions<ValraVan.Ambient.Abstractions.Hosting.TenantHostingOptions> tenantOpts,
        IConfiguration cfg, IWebHostEnvironment env,
        ILoggerFactory loggerFactory)
    {
        var log = loggerFactory.CreateLogger("BridgeBootstrap");
        var dir = cfg["Bridge:DownloadsDir"];
        if (string.IsNullOrEmpty(dir))
        {
            dir = Path.Combine(env.ContentRootPath, "bridge-downloads");
            // The default path is taken without checking it exists; the file check below handles
            // that case.
            if (!Directory.Exists(dir)) dir = DefaultDir;
        }
        var path = Path.Combine(dir, templateFile);
        if (!File.Exists(path))
        {
            log.LogWarning("Bridge bootstrap template missing at {Path}", path);
            // PowerShell templates get a throw and everything else gets exit 1; the leading #
            // lines are comments in both script languages.
            var stub = templateFile.EndsWith(".ps1.tmpl", StringComparison.Ordinal)
                ? $"# Bootstrap template not staged on this server.\n# Expected at {path}.\n# Re-run ops/staging/scripts/build-bridge-binaries.sh.\nthrow 'template missing'\n"
                : $"# Bootstrap template not staged on this server.\n# Expected at {path}.\n# Re-run ops/staging/scripts/build-bridge-binaries.sh.\nexit 1\n";
            return Results.Text(stub, contentType, System.Text.Encoding.UTF8, 503);
        }

        var tenant = tenantOpts.Value;
        var host = tenant.PrimaryHostname ?? "";
        var publicBaseUrl = (tenant.PublicBaseUrl ?? "https://" + host).TrimEnd('/');
        var webSocketUrl = string.IsNullOrEmpty(host) ? "" : $"wss://{host}/ws/bridge";
        // Placeholders are plain string replacements, and every occurrence of each is replaced;
        // the tenant placeholder falls back to the hostname when the tenant Id is null.
        var body = File.ReadAllText(path)
            .Replace("{{PUBLIC_BASE_URL}}", publicBaseUrl)
            .Replace("{{WEBSOCKET_URL}}", webSocketUrl)
            .Replace("{{TENANT}}", tenant.Id ?? host);
        return Results.Text(body, contentType, System.Text.Encoding.UTF8);
    }
}
