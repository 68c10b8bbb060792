using System.Text;
using System.Text.Json;


namespace ValraVan.Secrets.Local;


/// <summary>
/// Encrypted JSON map of <c>path -> json-blob</c>.
///
/// Kept as one encrypted file rather than one file per secret: secrets are read-mostly, live together
/// under a handful of prefixes, and a single blob means rotation is a one-file swap.
///
/// The cache is populate-once and replaced wholesale on write, so an out-of-band edit of the file
/// is not picked up until the cache is invalidated or the process restarts.
/// </summary>
public sealed class LocalSecretStore : IDisposable
{
    private readonly string _filePath;
    private readonly ILocalSecretProtector _protector;

    /// <summary>
    /// Null means not loaded yet. It is only ever replaced, never edited in place.
    /// </summary>
    private Dictionary<string, string>? _cache;
    private readonly SemaphoreSlim _lock = new(1, 1);


    public LocalSecretStore(LocalSecretOptions options, ILocalSecretProtector protector)
    {
        ArgumentNullException.ThrowIfNull(options);
        _filePath = options.FilePath;
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }


    public void Dispose() => _lock.Dispose();


    /// <summary>
    /// Returns the cached map. Writes replace the cache with a new dictionary rather than mutating
    /// it in place, so a map handed out here is never modified underneath its reader.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ReadAsync(CancellationToken ct = default)
    {
        // Read once into a local, so a concurrent Invalidate cannot turn the value null between
        // the check and the return.
        var cached = _cache;
        if (cached is not null)
            return cached;

        // Only the first read, or the first read after an invalidation, takes the lock and touches
        // the file.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var map = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            return map;
        }
        finally
        {
            _lock.Release();
        }
    }


    /// <summary>
    /// Runs mutate under the lock and returns its result. The file is always rewritten. If mutate
    /// throws, both the file and the cache are left unchanged.
    /// </summary>
    public async Task<T> MutateAsync<T>(Func<Dictionary<string, string>, T> mutate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Load while holding the lock, and mutate a copy rather than the cache itself: if the
            // write then fails (disk full, protector throws), the cache must still reflect what is
            // actually on disk. Mutating the live dictionary and poisoning the cache on failure
            // would leave this process believing a secret exists when the next one would not find
            // it — and for a secret that is this process's only route to other secrets, that is
            // how a transient write error becomes a reproducing boot failure.
            var current = await LoadUnlockedAsync(ct).ConfigureAwait(false);
            // The copy keeps ordinal key comparison, so "Db/x" and "db/x" are different paths.
            var map = new Dictionary<string, string>(current, StringComparer.Ordinal);
            var result = mutate(map);
            // If saving throws, _cache still points to the previous map.
            await SaveAsync(map, ct).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }


    /// <summary>
    /// Drops the cache so every read hits the file again. Held under the same lock as loads and
    /// writes, so it never interleaves with one in flight.
    /// </summary>
    public void Invalidate()
    {
        // This is a blocking wait, so it stalls until any in-flight load or mutation finishes.
        _lock.Wait();
        try { _cache = null; }
        finally { _lock.Release(); }
    }


    /// <summary>
    /// Values are kept as JSON text; for example, the string abc is stored as "abc" including its
    /// quotes.
    /// </summary>
    public static string Encode<T>(T value) => JsonSerializer.Serialize(value);
    public static T? Decode<T>(string json) => JsonSerializer.Deserialize<T>(json);


    /// <summary>
    /// Caller must hold <see cref="_lock"/>.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadUnlockedAsync(CancellationToken ct)
    {
        var cached = _cache;
        if (cached is not null)
            return cached;

        // A missing file yields an empty map that is cached, so a file created later by another
        // process is not seen until the cache is invalidated.
        if (!File.Exists(_filePath))
        {
            _cache = new Dictionary<string, string>(StringComparer.Ordinal);
            return _cache;
        }

        var blob = await File.ReadAllBytesAsync(_filePath, ct).ConfigureAwait(false);

        byte[] json;
        try
        {
            json = _protector.Unprotect(blob);
        }
        catch (System.Security.Cryptography.CryptographicException cex)
        {
            // An authentication-tag failure means the key on disk is not the one this store was
            // encrypted under — almost always one regenerated while the store was not. Saying only
            // "cannot be decrypted" has the next reader deleting an otherwise-valid file; name what
            // actually went wrong and how to recover it instead.
            throw new System.Security.Cryptography.CryptographicException(
                "The local secret store could not be decrypted.\n"
                + $"  store : {_filePath}\n"
                + "This means the key file beside it does not match this store — typically the key was "
                + "regenerated, restored from a different backup, or the store was replaced independently of it. "
                + "The two must come from the same installation; neither is usable alone. Restore the matching "
                + "pair from a backup rather than deleting either file.",
                cex);
        }

        var text = Encoding.UTF8.GetString(json);
        // A decrypted payload of JSON null throws here. "{}" gives an empty map.
        _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(text)
                 ?? throw new InvalidOperationException("Local secret store is empty or malformed.");
        return _cache;
    }


    /// <summary>
    /// Caller must hold <see cref="_lock"/>.
    ///
    /// Writes to a temp file and moves it over the target rather than writing in place: a crash or
    /// power cut mid-write otherwise leaves a truncated blob that fails its AEAD check.
    /// </summary>
    private async Task SaveAsync(Dictionary<string, string> map, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(_filePath);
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

        // The whole map is encrypted again under a fresh nonce on every save.
        var blob = _protector.Protect(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(map)));

        // Same directory as the target so the rename below cannot cross a filesystem boundary
        // (which would degrade to a copy, losing the atomicity this is here to provide).
        var tmp = $"{_filePath}.tmp-{Guid.NewGuid():N}";
        // The temporary name is random and CreateNew never opens an existing file, so two
        // processes writing at once never share one.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        await using (var fs = File.Open(tmp, options))
        {
            await fs.WriteAsync(blob, ct).ConfigureAwait(false);
        }
        // Replaces the store in a single rename, so a reader sees either the old file or the new
        // one, whole.
        File.Move(tmp, _filePath, overwrite: true);

        // Commit to memory only once the file holds the new state.
        _cache = map;
    }
}
