/*
 * Persists plugin approvals as one JSON document in a single file, by default under the user's
 * profile, and answers whether a plugin is still approved. Every public read or write takes one
 * SemaphoreSlim and reads the whole file; changes then rewrite the whole file. Calls through one
 * instance are therefore serialized, but separate instances or processes sharing the file are not
 * coordinated. The longer GetApprovalAsync overloads layer checks on the name lookup in this
 * order: hash, then capability set, then trust level. Each returns null at the first mismatch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Manifest;

public sealed class FilePluginApprovalStore : IPluginApprovalStore, IDisposable
{
    private readonly string _filePath;
    /// <summary>
    /// Called with the plugin name after RevokeAsync has removed at least one approval and written
    /// the file.
    /// </summary>
    private readonly Action<string>? _onRevoked;

    public FilePluginApprovalStore()
        : this(GetDefaultFilePath())
    {
    }

    public FilePluginApprovalStore(string filePath)
        : this(filePath, null)
    {
    }

    public FilePluginApprovalStore(string filePath, Action<string>? onRevoked)
    {
        _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        _onRevoked = onRevoked;
    }

    /// <summary>
    /// Only one caller holds the semaphore at a time. Each method releases it in a finally block,
    /// so a failed read or write does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public async Task<PluginApproval?> GetApprovalAsync(string pluginName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var store = await ReadStoreAsync(ct).ConfigureAwait(false);
            // The name match ignores case, and Find returns the first match or null.
            return store.Approvals.Find(a =>
                string.Equals(a.Name, pluginName, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// A stored approval counts only while the plugin's hash and capabilities are unchanged. The
    /// hash comparison ignores case. For example, a rebuilt plugin with a new hash gets null and
    /// must be approved again.
    /// </summary>
    public async Task<PluginApproval?> GetApprovalAsync(string pluginName, string currentHash,
        IReadOnlyList<string> currentCapabilities, CancellationToken ct = default)
    {
        // The name lookup takes and releases the lock itself; the further checks run on the
        // returned object outside it.
        var approval = await GetApprovalAsync(pluginName, ct).ConfigureAwait(false);
        if (approval is null)
        {
            return null;
        }

        if (!string.Equals(approval.Hash, currentHash, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!CapabilitiesMatch(approval.Capabilities, currentCapabilities))
        {
            return null;
        }

        return approval;
    }

    public async Task<PluginApproval?> GetApprovalAsync(string pluginName, string currentHash,
        IReadOnlyList<string> currentCapabilities, TrustLevel currentTrustLevel, CancellationToken ct = default)
    {
        var approval = await GetApprovalAsync(pluginName, currentHash, currentCapabilities, ct).ConfigureAwait(false);
        if (approval is null)
        {
            return null;
        }

        // Any change in trust level, up or down, makes the stored approval invalid.
        if (approval.TrustLevel != currentTrustLevel)
        {
            return null;
        }

        return approval;
    }

    public async Task ApproveAsync(PluginApproval approval, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(approval);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var store = await ReadStoreAsync(ct).ConfigureAwait(false);
            // Removing every entry with the same name before adding keeps at most one approval per
            // name, so approving again replaces the old record.
            store.Approvals.RemoveAll(a =>
                string.Equals(a.Name, approval.Name, StringComparison.OrdinalIgnoreCase));
            store.Approvals.Add(approval);
            await WriteStoreAsync(store, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task RevokeAsync(string pluginName, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginName);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var store = await ReadStoreAsync(ct).ConfigureAwait(false);
            var removed = store.Approvals.RemoveAll(a =>
                string.Equals(a.Name, pluginName, StringComparison.OrdinalIgnoreCase));
            // Revoking an unknown name leaves the file untouched and does not call the callback.
            if (removed > 0)
            {
                await WriteStoreAsync(store, ct).ConfigureAwait(false);
                // The callback runs while the lock is still held. Any store call it waits on
                // cannot finish until RevokeAsync releases the lock.
                _onRevoked?.Invoke(pluginName);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<PluginApproval>> ListAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var store = await ReadStoreAsync(ct).ConfigureAwait(false);
            // The list comes from a fresh read of the file, so later writes do not change what the
            // caller holds.
            return store.Approvals.AsReadOnly();
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        _lock.Dispose();
    }

    /// <summary>
    /// A missing file, blank content, JSON that fails to parse, or a literal null all yield an
    /// empty store. A damaged file therefore reads as having no approvals, and the next approval
    /// overwrites it with only that entry.
    /// </summary>
    private async Task<ApprovalStoreData> ReadStoreAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
        {
            return new ApprovalStoreData();
        }

        var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ApprovalStoreData();
        }

        try
        {
            return JsonSerializer.Deserialize<ApprovalStoreData>(json, s_options) ?? new ApprovalStoreData();
        }
        catch (JsonException)
        {
            return new ApprovalStoreData();
        }
    }

    private async Task WriteStoreAsync(ApprovalStoreData store, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(_filePath);
        // Creates the parent folder on the first write, e.g. ".valravan" under the profile. A bare
        // file name has no directory part and is written relative to the current directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(store, s_options);
        await File.WriteAllTextAsync(_filePath, json, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires equal counts, then checks every current entry against the approved set, ignoring
    /// case. For example, approved [read, write] matches current [WRITE, read], but not [read,
    /// net].
    /// </summary>
    private static bool CapabilitiesMatch(List<string> approved, IReadOnlyList<string> current)
    {
        if (approved.Count != current.Count)
        {
            return false;
        }

        var approvedSet = new HashSet<string>(approved, StringComparer.OrdinalIgnoreCase);
        return current.All(c => approvedSet.Contains(c));
    }

    /// <summary>
    /// Writes camel-case property names and enum values as camel-case strings. Reading accepts
    /// property names in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
        }
    };

    /// <summary>
    /// Root object of the file; the approvals list sits under the "approvals" key.
    /// </summary>
    private sealed class ApprovalStoreData
    {
        [JsonPropertyName("approvals")]
        public List<PluginApproval> Approvals { get; set; } = [];
    }

    private static string GetDefaultFilePath()
    {
        return GetDefaultFilePathPublic();
    }

    /// <summary>
    /// For example, a profile at /home/u gives /home/u/.valravan/plugin-approvals.json.
    /// </summary>
    public static string GetDefaultFilePathPublic()
    {
        // The profile folder is the current user's, as reported by the operating system. The path
        // is only computed here, not checked for existence.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(home, ".valravan", "plugin-approvals.json");
    }
}
