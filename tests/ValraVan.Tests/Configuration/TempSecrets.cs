/*
 * Gives each instance its own new temporary directory and builds in-memory configuration that
 * points the local secret store's file and key into it. Dispose deletes the directory with
 * everything in it.
 */
using Microsoft.Extensions.Configuration;

namespace ValraVan.Tests.Configuration;

/// <summary>A throw-away folder for the local secret store's files.</summary>
internal sealed class TempSecrets : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("vv-secrets-").FullName;
    public string StorePath => Path.Combine(Dir, "secrets.enc");
    public string KeyPath => Path.Combine(Dir, "secret.key");

    public IConfiguration Config(params (string Key, string Value)[] extra)
    {
        var values = new Dictionary<string, string?>
        {
            ["Standalone:Secrets:FilePath"] = StorePath,
            ["Standalone:Secrets:KeyPath"] = KeyPath,
        };
        // Extra pairs are applied last, so they can also replace either store path.
        foreach (var (key, value) in extra)
            values[key] = value;
        return new ConfigurationBuilder().AddInMemoryCollection(values).Build();
    }

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
