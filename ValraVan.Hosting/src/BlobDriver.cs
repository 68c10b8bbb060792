using Microsoft.Extensions.Configuration;

namespace ValraVan.Hosting;

/// <summary>
/// The blob store choices and why a chosen one cannot work in a given configuration.
/// </summary>
public static class BlobDriver
{
    public const string Capability = "Blob store";
    public const string Key = "Blobs:Driver";
    public const string FileSystem = "filesystem";
    public const string Gfs3 = "gfs3";
    public const string Gfs3EndpointKey = "GFS3:Endpoint";
    public const string RootPathKey = "Blobs:FileSystem:RootPath";

    public static string DefaultFor(bool isStandalone) => isStandalone ? FileSystem : Gfs3;

    /// <summary>
    /// A function naming why the chosen driver is unusable, or <c>null</c> when it is fine.
    /// </summary>
    public static Func<string, string?> WhyUnavailable(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        return chosen => chosen switch
        {
            Gfs3 when string.IsNullOrWhiteSpace(configuration[Gfs3EndpointKey]) =>
                "GFS3:Endpoint is not set, so there is no object store to reach. Set it, or choose 'filesystem' to keep blobs in a directory on this machine.",
            FileSystem when !WorkerColocation.AreCoLocated(configuration) && string.IsNullOrWhiteSpace(configuration[RootPathKey]) =>
                "a filesystem blob store is local to one machine, and Blobs:FileSystem:RootPath is not set, so it would default to a directory under this host's home — which a second replica would not share. Set Blobs:FileSystem:RootPath to a path every replica mounts, or choose 'gfs3'.",
            _ => null,
        };
    }
}
