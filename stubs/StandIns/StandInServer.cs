// Stand-ins for the outside servers the plugins, drivers and model providers call. Not the real
// servers: each route group holds only the calls the project's own code makes (see README.md,
// "Stand-ins"), stores what it is sent and answers from what it holds.
// One ASP.NET app, a route group per server under its own prefix; point a base-URL setting at
// http://127.0.0.1:{port}/{prefix}. Run: dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:9100
namespace ValraVan.StandIns;

public static class StandInServer
{
    public static void Main(string[] args)
    {
        if (args is ["acp", ..]) AcpAgentStandIn.Run(args[1..]);
        else Build(args).Run();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The webhook gateway's hub and what it holds.
        builder.Services.AddSignalR().Services.AddSingleton<WebhookGatewayStandIn.Gateway>();
        var app = builder.Build();
        app.MapGet("/", () => "ValraVan stand-ins");
        app.MapAnthropic();
        app.MapOpenAIChat();
        app.MapVault();
        app.MapKeycloak();
        app.MapClickHouse();
        app.MapS3();
        app.MapGitHub();
        app.MapGoogleDrive();
        app.MapGraphMail();
        app.MapGmail();
        app.MapTelegram();
        app.MapTei();
        app.MapVlm();
        app.MapWhisper();
        app.MapTesseract();
        app.MapWebhookGateway();
        return app;
    }

    /// <summary>
    /// Starts the stand-ins on a free 127.0.0.1 port (tests), with any <paramref name="settings"/>
    /// (<c>--Key=value</c>); returns the app and its base URL.
    /// </summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync(params string[] settings)
    {
        var app = Build(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync();
        var url = app.Urls.First();
        return (app, url);
    }

    /// <summary>The bearer token a request sends, or null without one (any token is accepted).</summary>
    internal static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    /// <summary>Lets a group's calls through only with a bearer token; answers <paramref name="refused"/> otherwise.</summary>
    internal static RouteGroupBuilder RequireBearer(this RouteGroupBuilder group, IResult refused) =>
        group.AddEndpointFilter(async (context, next) => Bearer(context.HttpContext.Request) is null ? refused : await next(context));

    /// <summary>A Google API error (Drive, Gmail).</summary>
    internal static IResult GoogleError(int code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: code);

    /// <summary>Whitespace-separated words: the token count of the model stand-ins.</summary>
    internal static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
}
