using ValraVan.Api.A2A;
using ValraVan.Api.Extensions;
using ValraVan.Api.WebSocket;
using ValraVan.ApiHost;
using ValraVan.Hosting;
using ValraVan.Identity.Abstractions;
using ValraVan.MCP.Server.Extensions;

/// <summary>
/// The program's start: composes the host's services, the request pipeline and the endpoints, then runs.
/// </summary>
public partial class Program
{
    /// <summary>Audiences a Keycloak bearer token may carry when Authentication:ValidAudiences is not set.</summary>
    public static readonly string[] DefaultValidAudiences = ["valravan-api", "account"];

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The framework's and the UI libraries' web assets, from the build output in any environment.
        builder.WebHost.UseStaticWebAssets();
        builder.ConfigureKestrelHttps();
        ApiHostComposition.ConfigureServices(builder);

        var app = builder.Build();
        app.UseValraVanPipeline();
        app.UseAntiforgery();

        app.MapValraVanHealthChecks();
        app.MapControllers();
        app.MapAuthEndpoints();
        app.MapLocalBlobs();
        app.MapBridgeBootstrap();
        app.MapBridgeReleases();
        app.MapFederation();
        app.MapGraphAdmin();
        app.MapHeartbeatAdmin();
        app.MapHeartbeatPin();
        app.MapTenantInfo();
        app.MapAgentCard();
        app.MapEventStream();
        // The Dispatch hub (007) for SignalR clients, behind the host's sign-in like every route.
        app.MapHub<Dispatch.IO.SignalR.DispatchHub>("/hubs/dispatch");
        app.MapSyncWebSocket();
        app.MapBridgeWebSocket();
        app.MapMcpDistributed(
            loopbackGuard: SecurityPosture.McpLoopbackGuardFor(app.Configuration),
            mapOAuthEndpoints: !IdentityDriver.IsSinglePrincipal(app.Configuration));
        app.MapRazorComponents<ValraVan.Api.Components.App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies([typeof(ValraVan.UI.Components.Routes).Assembly,
                .. app.Services.GetRequiredService<ValraVan.UI.Services.PluginUiAssemblyCatalog>().Assemblies])
            // The circuit's hub (/_blazor) lets a signed-out browser in, as the sign-in page's own
            // controls run on it; every page keeps its own authorization.
            .Add(endpoint =>
            {
                if ((endpoint as RouteEndpointBuilder)?.RoutePattern.RawText?.StartsWith("/_blazor") == true)
                    endpoint.Metadata.Add(new Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute());
            });

        app.Run();
    }
}
