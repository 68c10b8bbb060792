// Stand-in for HashiCorp Vault's KV version 2 secrets engine as 024 (VaultSharp) calls it. Not the
// real server: secrets live in memory, keyed by mount and path. Any token (X-Vault-Token, or an
// Authorization bearer as VaultSharp sends it) is accepted, there is no token store; a request
// without one gets 403. VaultSharp calls absolute /v1/... paths whatever path its address has, so
// this group sits at the root: /v1/{mount}/data/{path}.
// - GET    /v1/{mount}/data/{path} → {"data":{"data":{…},"metadata":{"version":n,…}}}, or 404
// - POST   /v1/{mount}/data/{path} {"data":{…}} → {"data":{"version":n,…}}
// - DELETE /v1/{mount}/data/{path} → 204; later reads answer 404
// Settings: Vault:Address=http://127.0.0.1:{port}, Vault:Token=<any>, Vault:MountPoint=<mount>,
// Vault:RequireHttps=false.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace ValraVan.StandIns;

public static class VaultStandIn
{
    private sealed record Secret(JsonObject Data, int Version, DateTimeOffset Created);

    public static void MapVault(this WebApplication app)
    {
        var secrets = new ConcurrentDictionary<string, Secret>();
        var versions = new ConcurrentDictionary<string, int>();
        var group = app.MapGroup("/v1/{mount}/data").AddEndpointFilter(async (context, next) =>
            string.IsNullOrEmpty(context.HttpContext.Request.Headers["X-Vault-Token"])
            && string.IsNullOrEmpty(context.HttpContext.Request.Headers.Authorization)
                ? Results.Json(new { errors = new[] { "permission denied" } }, statusCode: 403)
                : await next(context));

        group.MapGet("/{**path}", (string mount, string path) =>
            secrets.TryGetValue($"{mount}/{path}", out var secret)
                ? Results.Json(new JsonObject
                {
                    ["data"] = new JsonObject
                    {
                        ["data"] = secret.Data.DeepClone(),
                        ["metadata"] = Metadata(secret),
                    },
                })
                : Results.Json(new { errors = Array.Empty<string>() }, statusCode: 404));

        async Task<IResult> Write(string mount, string path, HttpRequest request)
        {
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject { } body || body["data"] is not JsonObject data)
                return Results.Json(new { errors = new[] { "no data provided" } }, statusCode: 400);
            var key = $"{mount}/{path}";
            var secret = new Secret((JsonObject)data.DeepClone(), versions.AddOrUpdate(key, 1, (_, v) => v + 1), DateTimeOffset.UtcNow);
            secrets[key] = secret;
            return Results.Json(new JsonObject { ["data"] = Metadata(secret) });
        }

        group.MapPost("/{**path}", Write);
        group.MapDelete("/{**path}", (string mount, string path) =>
        {
            secrets.TryRemove($"{mount}/{path}", out _);
            return Results.NoContent();
        });
    }

    private static JsonObject Metadata(Secret secret) => new()
    {
        ["version"] = secret.Version,
        ["created_time"] = secret.Created.ToString("O"),
        ["deletion_time"] = "",
        ["destroyed"] = false,
    };
}
