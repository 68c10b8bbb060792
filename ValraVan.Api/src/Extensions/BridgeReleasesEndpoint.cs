/*
 * One anonymous GET route reports which bridge binaries can be downloaded, returning JSON with an
 * availability flag, a reason code, version, build time and per-asset entries. It resolves the
 * downloads directory the same way as the bootstrap renderer. It then prefers manifest.json; if
 * that file is missing or fails to parse, it scans the directory for matching zip files, which
 * gives sizes but no hashes, version or build time. Every outcome is returned with status 200, so
 * callers tell cases apart by the available and reason fields.
 */
using System.IO;
using System.Text.Json;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Lists the bridge binaries staged under <c>/bridge-downloads</c> and
/// the per-asset SHA-256 the build step recorded, so callers don't have
/// to hardcode file paths.
/// </summary>
public static class BridgeReleasesEndpoint
{
    /// <summary>
    /// Used without an existence check; the directory test below reports it when it is missing.
    /// </summary>
    private const string DefaultDir = "/app/bridge-downloads";

    public static void MapBridgeReleases(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/bridge/releases",
            (IConfiguration cfg, IWebHostEnvironment env, ILoggerFactory loggerFactory) =>
            {
                var log = loggerFactory.CreateLogger("BridgeReleases");
                // Explicit override wins; otherwise <content-root>/bridge-downloads,
                // falling back to /app/bridge-downloads.
                var dir = cfg["Bridge:DownloadsDir"];
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(env.ContentRootPath, "bridge-downloads");
                    if (!Directory.Exists(dir)) dir = DefaultDir;
                }
                // This early response carries path and reason but no builtAtUtc field, unlike the
                // other two shapes.
                if (!Directory.Exists(dir))
                    return Results.Json(new { available = false, reason = "downloads-dir-missing", path = dir, version = (string?)null, assets = Array.Empty<object>() });

                var manifest = Path.Combine(dir, "manifest.json");
                // Any exception inside the try, such as malformed JSON or a GetString or GetInt64
                // call on a value of the wrong JSON type, throws away the assets collected so far
                // and falls through to the directory scan.
                if (File.Exists(manifest))
                {
                    try
                    {
                        using var fs = File.OpenRead(manifest);
                        using var doc = JsonDocument.Parse(fs);
                        var root = doc.RootElement;
                        var version    = root.TryGetProperty("version",     out var ve) ? ve.GetString() : null;
                        var builtAtUtc = root.TryGetProperty("builtAtUtc",  out var be) ? be.GetString() : null;
                        var assets = new List<object>();
                        if (root.TryGetProperty("assets", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var asset in arr.EnumerateArray())
                            {
                                var rid    = asset.TryGetProperty("rid",       out var r1) ? r1.GetString() : null;
                                var file   = asset.TryGetProperty("file",      out var f1) ? f1.GetString() : null;
                                // An asset without sizeBytes is reported with size 0.
                                var size   = asset.TryGetProperty("sizeBytes", out var s1) ? s1.GetInt64()  : 0L;
                                var sha256 = asset.TryGetProperty("sha256",    out var h1) ? h1.GetString() : null;
                                // Entries lacking rid or file are skipped silently; sha256 may
                                // still be null on entries that are kept.
                                if (string.IsNullOrEmpty(rid) || string.IsNullOrEmpty(file)) continue;
                                // The download URL is the manifest's file name as given, prefixed
                                // with /bridge-downloads/.
                                assets.Add(new
                                {
                                    rid,
                                    file,
                                    url = "/bridge-downloads/" + file,
                                    sizeBytes = size,
                                    sha256,
                                });
                            }
                        }
                        // A manifest that parses but yields no usable assets returns available
                        // false with reason "no-assets" and does not fall back to the directory
                        // scan.
                        return Results.Json(new {
                            available = assets.Count > 0,
                            reason = assets.Count > 0 ? null : "no-assets",
                            version,
                            builtAtUtc,
                            assets,
                        });
                    }
                    catch (Exception ex)
                    {
                        // After logging, execution continues to the directory scan below.
                        log.LogWarning(ex, "Failed to parse bridge manifest at {Path} — falling back to directory listing", manifest);
                    }
                }

                // No usable manifest. Fall back to a plain directory
                // enumeration with names matching the bootstrap convention.
                var zips = Directory.GetFiles(dir, "valravan-bridge-*.zip", SearchOption.TopDirectoryOnly);
                // Only top-level files are matched; sizes are read from disk on each request.
                var assetsFallback = zips.Select(zipPath =>
                {
                    var file = Path.GetFileName(zipPath);
                    var stem = Path.GetFileNameWithoutExtension(file);
                    // The glob already guarantees the prefix, so "valravan-bridge-linux-x64.zip"
                    // gives rid "linux-x64"; "unknown" is only defensive.
                    var rid = stem.StartsWith("valravan-bridge-", StringComparison.Ordinal)
                        ? stem[("valravan-bridge-".Length)..]
                        : "unknown";
                    return new
                    {
                        rid,
                        file,
                        url = "/bridge-downloads/" + file,
                        sizeBytes = new FileInfo(zipPath).Length,
                        sha256 = (string?)null,
                    };
                }).ToArray();
                // Reason is "no-manifest" when zips were found, with available true, and
                // "empty-dir" when none match, even if the directory holds other files.
                return Results.Json(new {
                    available = assetsFallback.Length > 0,
                    reason = assetsFallback.Length > 0 ? "no-manifest" : "empty-dir",
                    version = (string?)null,
                    builtAtUtc = (string?)null,
                    assets = assetsFallback,
                });
            })
            .AllowAnonymous();
    }
}
