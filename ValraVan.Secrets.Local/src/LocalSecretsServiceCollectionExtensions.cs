using System.Security.Cryptography;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;


namespace ValraVan.Secrets.Local;


public static class LocalSecretsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the encrypted-file backend. Reads its options from the <c>Standalone:Secrets</c>
    /// section, and materialises everything it depends on (key file, store file, generated keys) so
    /// that no consumer has to know the backend exists.
    /// </summary>
    public static IServiceCollection AddLocalSecrets(this IServiceCollection services, IConfiguration configuration)
        => services.AddLocalSecrets(configuration, out _);


    /// <summary>
    /// Overload that hands back the <see cref="LocalSecretStore"/> for embedding apps that need
    /// to write into the store before the container exists.
    ///
    /// Everything this overload does runs eagerly, before the container is built, so the returned
    /// store is fully materialised — key, encrypted file, generated keys and all — and safe to
    /// write against immediately.
    /// </summary>
    public static IServiceCollection AddLocalSecrets(
        this IServiceCollection services, IConfiguration configuration, out LocalSecretStore store)
    {
        // Reads FilePath, KeyPath, StatePath and GenerateKeys from this section. Unset paths fall
        // back to files under the user's .valravan folder.
        var option = configuration.GetSection("Standalone:Secrets");

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var filePath = option["FilePath"] ?? Path.Combine(home, ".valravan", "secrets.enc");
        var keyPath = option["KeyPath"] ?? Path.Combine(home, ".valravan", "secret.key");

        // The key is settled before the store file is touched, so the guard, the seeding step and
        // the generated keys all work with the key that is on disk.
        var protector = new AesGcmSecretProtector(LoadOrCreateKey(keyPath));
        store = new LocalSecretStore(new LocalSecretOptions { FilePath = filePath }, protector);

        // Fail loudly rather than silently re-keying if the store has gone missing.
        GuardAgainstLostStore(filePath, option["StatePath"]);

        // Seed an empty encrypted store so the file exists from the first run. WriteNewLocked makes
        // this race-safe.
        EnsureStore(filePath, protector);
        // Committed only once a store exists, so a deliberate first launch is never mistaken for
        // data loss on the next one.
        MarkInitialised(filePath, option["StatePath"]);

        // This must run after the store has been seeded. It blocks until the generated keys are
        // written, so they exist before any service or configuration reads them.
        EnsureGeneratedKeys(store, configuration, option);

        // The same instance is handed out through the out parameter, so writes made before the
        // container exists and later resolutions share one cache.
        services.AddSingleton<LocalSecretStore>(store);
        services.AddSingleton<ILocalSecretProtector>(protector);
        // The resolver and the provider are singletons built over that single store registration.
        services.AddSingleton<ISecretResolver, LocalSecretResolver>();
        services.AddSingleton<ISecretProvider, LocalSecretProvider>();

        // Route-rotation support (see ISecretPathRewriter): the registered provider instance also
        // serves as the path rewriter.
        services.AddSingleton<ISecretPathRewriter>(sp => (LocalSecretProvider)sp.GetRequiredService<ISecretProvider>());

        return services;
    }


    /// <summary>
    /// For each configured path pattern (conventionally carrying a <c>{tenant}</c> placeholder),
    /// ensure a value exists, generating a random base64 key for any that don't.
    ///
    /// Existing values are never overwritten — this runs on every start, and regenerating a key
    /// without also reopening every row it encrypted would orphan that data permanently. Rotation is
    /// a deliberate, tool-driven operation, not a side effect of booting.
    /// </summary>
    private static void EnsureGeneratedKeys(
        LocalSecretStore store, IConfiguration configuration, IConfigurationSection section)
    {
        // GenerateKeys is a list of path patterns. Blank entries are dropped, and if nothing is
        // left the store is not touched at all.
        var paths = section.GetSection("GenerateKeys")
                           .GetChildren()
                           .Select(c => c.Value)
                           .Where(v => !string.IsNullOrWhiteSpace(v))
                           .ToArray();

        if (paths!.Length == 0)
            return;

        // The workspace id when one is recorded, otherwise the operator's pre-configured tenant,
        // otherwise the "local" literal.
        var tenant = WorkspaceId(store) ?? configuration["Standalone:Principal:TenantId"] ?? "local";

        // All missing keys are written in one mutation, which always rewrites the file, even when
        // every path already exists.
        store.MutateAsync(map =>
        {
            foreach (var raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                // Example: "db/{tenant}/kek" with tenant "local" becomes "db/local/kek".
                var path = raw!.Replace("{tenant}", tenant, StringComparison.Ordinal);
                if (map.ContainsKey(path))
                    continue;

                // 32 random bytes encode to a 44-character base64 string. It is stored as a JSON
                // string so that the resolver can return it.
                var bytes = RandomNumberGenerator.GetBytes(32);
                map[path] = LocalSecretStore.Encode(Convert.ToBase64String(bytes));
            }
            return true;
        }).GetAwaiter().GetResult();
    }


    /// <summary>
    /// The server's workspace id as recorded in the store, falling back to the account id carried
    /// by the stored federation server document. Null when neither is present or readable.
    /// </summary>
    private static string? WorkspaceId(LocalSecretStore store)
    {
        // Any failure here, whether the store cannot be read or the JSON is malformed, yields
        // null. The tenant then falls back to the next source instead of stopping startup.
        try
        {
            // This first read also fills the store's cache.
            var map = store.ReadAsync(default).GetAwaiter().GetResult();

            if (map.TryGetValue("workspace/id", out var idJson))
            {
                var id = LocalSecretStore.Decode<string>(idJson);
                if (!string.IsNullOrWhiteSpace(id))
                    return id;
            }

            // Fallback: the stored handshake document may already carry the account's id, under
            // either casing.
            if (!map.TryGetValue("federation/server", out var fsJson))
                return null;

            // The handshake is stored as a JSON string whose content is itself a JSON document, so
            // it is decoded twice.
            var handshake = LocalSecretStore.Decode<string>(fsJson);
            if (string.IsNullOrWhiteSpace(handshake))
                return null;

            using var doc = System.Text.Json.JsonDocument.Parse(handshake);
            foreach (var name in new[] { "accountId", "AccountId" })
            {
                if (doc.RootElement.TryGetProperty(name, out var el) &&
                    el.ValueKind == System.Text.Json.JsonValueKind.String)
                    return el.GetString();
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }


    /// <summary>
    /// By default the marker sits beside the store. For example, ~/.valravan/secrets.enc gives
    /// ~/.valravan/.secrets-initialised.
    /// </summary>
    private static string StatePath(string storePath, string? configured)
        => configured ?? Path.Combine(Path.GetDirectoryName(storePath)!, ".secrets-initialised");


    /// <summary>
    /// Guards against silently discarding data when the encrypted store has gone missing.
    ///
    /// The handling of a missing store is otherwise indistinguishable between a first launch and a
    /// routine reset or restore from backup: it mints new keys and an empty store, severing every
    /// encrypted record from its key and every stored credential from its owner.
    ///
    /// A missing store on a machine that once had one must therefore stop startup rather than proceed.
    /// </summary>
    private static void GuardAgainstLostStore(string storePath, string? configuredStatePath)
    {
        // This must run before EnsureStore. Once an empty store has been seeded, a lost store can
        // no longer be detected.
        var markerPath = StatePath(storePath, configuredStatePath);

        if (!File.Exists(markerPath))
            return;   // genuine first launch

        // The marker and the store are both present, which is a normal start.
        if (File.Exists(storePath))
            return;

        throw new InvalidOperationException(
              $"The local secret store is missing but this installation previously created one.\n"
            + $"  store  : {storePath}  (MISSING)\n"
            + $"  marker : {markerPath}\n\n"
            + "Refusing to start. Continuing would generate a NEW PII key-encryption key and new datastore "
            + "passwords, which permanently orphans every encrypted record and every stored credential — "
            + "silently, and with no way back.\n\n"
            + "Restore the store from a backup (it is encrypted; the key beside it is useless without it), or, "
            + "if the data is genuinely expendable, delete the marker file above to accept the loss and start fresh.");
    }


    /// <summary>
    /// Only the marker's existence is ever checked; its content is informational. A marker that
    /// already exists is left untouched.
    /// </summary>
    private static void MarkInitialised(string storePath, string? configuredStatePath)
    {
        var markerPath = StatePath(storePath, configuredStatePath);
        if (File.Exists(markerPath))
            return;

        try
        {
            WriteNewLocked(markerPath, System.Text.Encoding.UTF8.GetBytes(
                  $"initialised={DateTimeOffset.UtcNow:O}\n"
                + $"store={storePath}\n"
                + "# Presence of this file means a secret store was created here. If the store goes missing\n"
                + "# while this file remains, startup refuses rather than silently regenerating the keys.\n"));
        }
        catch (IOException)
        {
            // Best effort — the worst case is failing to arm the guard on the next run's behalf.
        }
    }


    /// <summary>
    /// An existing key is never rewritten. One with the wrong length stops startup rather than
    /// being replaced.
    /// </summary>
    private static byte[] LoadOrCreateKey(string keyPath)
    {
        if (File.Exists(keyPath))
        {
            var bytes = File.ReadAllBytes(keyPath);
            if (bytes.Length != 32)
                throw new InvalidOperationException(
                    $"Local secret key at '{keyPath}' is {bytes.Length} bytes, expected 32. Refusing to overwrite — "
                    + "move it aside if you intend to regenerate (this DESTROYS access to anything it encrypted).");
            return bytes;
        }

        // Creates the folder with owner-only permissions when it does not exist yet.
        EnsureDir(Path.GetDirectoryName(keyPath));

        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // CreateNew is atomic: when two processes create the key at once, exactly one wins and
            // the loser reads the winner's key rather than truncating it — a plain Create would let
            // the loser silently overwrite it, and store and key would no longer match.
            WriteNewLocked(keyPath, key);
        }
        catch (IOException) when (File.Exists(keyPath))
        {
            var bytes = File.ReadAllBytes(keyPath);
            if (bytes.Length != 32)
                throw;
            return bytes;
        }

        return key;
    }


    /// <summary>
    /// Seeds an encrypted "{}", which loads as an empty map.
    /// </summary>
    private static void EnsureStore(string filePath, AesGcmSecretProtector protector)
    {
        if (File.Exists(filePath)) return;
        EnsureDir(Path.GetDirectoryName(filePath));

        try
        {
            // Atomic create, same concurrency rationale as LoadOrCreateKey.
            WriteNewLocked(filePath, protector.Protect(System.Text.Encoding.UTF8.GetBytes("{}")));
        }
        catch (IOException) when (File.Exists(filePath))
        {
            // Peer creator won; that's it.
        }
    }


    /// <summary>
    /// Atomic, restrictive-mode file creation. Throws <see cref="IOException"/> when the target
    /// already exists, which the callers treat as "someone else just won the race".
    /// </summary>
    private static void WriteNewLocked(string path, byte[] bytes)
    {
        // Read and write for the owner only on Unix. UnixCreateMode applies only because CreateNew
        // always creates the file.
        EnsureDir(Path.GetDirectoryName(path));
        var opts = new FileStreamOptions
        {
            Mode   = FileMode.CreateNew,
            Access = FileAccess.Write
        };
        if (!OperatingSystem.IsWindows())
            opts.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;

        using var fs = File.Open(path, opts);
        fs.Write(bytes);
    }


    /// <summary>
    /// On Unix the 0700 mode is applied only when the folder is created; an existing folder keeps
    /// its permissions. On Windows, CreateDirectory does nothing if the folder already exists.
    /// </summary>
    private static void EnsureDir(string? dir)
    {
        if (OperatingSystem.IsWindows())
        {
            // User profile directories already carry restrictive ACLs; an explicit umask isn't
            // something that exists on Windows.
            Directory.CreateDirectory(dir!);
        }
        else if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir!, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
