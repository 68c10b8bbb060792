using ValraVan.Ambient.Abstractions.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Anonymous shell endpoint exposing the active tenant's id + public
/// URL so the browser bridge can open a scope-bound WS-MCP connection. Always
/// 200; an empty tenant (default runtime without hosting config) yields blank
/// fields rather than a 404 so the shell UI never branches on availability.
/// </summary>
public static class TenantInfoEndpoint
{
    public static void MapTenantInfo(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/tenant/info", (IOptions<TenantHostingOptions> opts) =>
        {
            var t = opts.Value;
            var hostname = t.PrimaryHostname;
            var publicUrl = t.PublicBaseUrl;
            var wsUrl = string.IsNullOrEmpty(hostname) ? string.Empty : $"wss://{hostname}/ws/bridge";
            // Anonymous by design: the shell reads this before sign-in, so it must expose only the
            // id, hostname and public URLs.
            return Results.Json(new
            {
                tenantId = t.Id,
                hostname,
                publicUrl,
                wsUrl,
            });
        }).AllowAnonymous();
    }
}
