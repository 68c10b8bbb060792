/*
 * Talks to Vault through the shared IVaultClient: key-value reads, writes, deletes and existence
 * checks all use the KV V2 API at the configured mount point, and database roles are turned into
 * credentials. Each operation handles errors its own way: reads turn not-found and non-Vault
 * failures into null, deletes and existence checks turn failures into false, writes let every
 * exception reach the caller, and credential requests wrap failures in InvalidOperationException.
 * String reads try two layouts in turn: one named field inside a secret, then a whole secret
 * holding a "value" field.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VaultSharp;
using VaultSharp.V1.Commons;
using VaultSharp.V1.SecretsEngines;
using System.Net;
using ValraVan.Configuration.Abstractions;
using ValraVan.Configuration.Vault;
using ValraVan.Configuration.Vault.Extensions;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Lightweight HashiCorp Vault secret provider using VaultSharp.
/// Reads, writes, deletes and checks key-value secrets.
/// Implements both ISecretProvider and IDatabaseCredentialProvider.
/// </summary>
public sealed class VaultSharpSecretProvider : ISecretProvider, IDatabaseCredentialProvider
{
    private readonly IVaultClient _vaultClient;
    private readonly VaultOptions _options;
    private readonly ILogger<VaultSharpSecretProvider> _logger;
    
    /// <summary>
    /// Initializes a new instance of the <see cref="VaultSharpSecretProvider"/> class.
    /// </summary>
    /// <param name="vaultClient">Vault client instance</param>
    /// <param name="options">Vault configuration options</param>
    /// <param name="logger">Logger instance</param>
    public VaultSharpSecretProvider(
        IVaultClient vaultClient,
        IOptions<VaultOptions> options,
        ILogger<VaultSharpSecretProvider> logger)
    {
        _vaultClient = vaultClient ?? throw new ArgumentNullException(nameof(vaultClient));
        _options = options.Value ?? throw new ArgumentNullException(nameof(options));
        // Validating here means invalid options fail when the provider is first resolved from the
        // container, not at the first Vault call.
        _options.Validate();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _logger.LogInformation(
            "VaultSharpSecretProvider initialized: Address={Address}, MountPoint={MountPoint}",
            _options.Address,
            _options.MountPoint);
    }

    /// <inheritdoc />
    public async Task<T?> GetSecretAsync<T>(
        string path,
        CancellationToken cancellationToken = default)
        where T : class
    {
        try
        {
            // When the parser returns a key name, a string read first looks for that one field in
            // the secret at vaultPath.
            var (vaultPath, secretKey) = VaultSecretPathParser.Split(path);

            if (typeof(T) == typeof(string) && secretKey is not null)
            {
                try
                {
                    var kvSecret = await _vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(
                        vaultPath,
                        mountPoint: _options.MountPoint).ConfigureAwait(false);

                    // A 404 on the parsed path and a missing key both fall through to the
                    // whole-path read below instead of returning null, so either layout can
                    // satisfy a string request.
                    if (kvSecret?.Data?.Data is { } data && data.TryGetValue(secretKey, out var plainValue))
                    {
                        return plainValue?.ToString() as T;
                    }
                }
                catch (VaultSharp.Core.VaultApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
                {
                }

                // No such key: a string that SetSecretAsync wrote is kept whole under the path, as
                // "value", and read below.
            }

            // Only leading slashes are removed, so "/app/db" is read as "app/db"; the parsed
            // vaultPath above is passed on unchanged.
            var normalizedPath = path.TrimStart('/');
            var secret = await _vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(
                normalizedPath,
                mountPoint: _options.MountPoint).ConfigureAwait(false);

            if (secret?.Data?.Data is null)
            {
                return null;
            }

            if (typeof(T) == typeof(string))
            {
                // For strings only the "value" field counts, so a secret with other fields but no
                // "value" yields null.
                if (secret.Data.Data.TryGetValue("value", out var directValue))
                {
                    return directValue?.ToString() as T;
                }

                return null;
            }

            return VaultSecretSerializer.FromDataMap<T>(secret.Data.Data);
        }
        catch (VaultSharp.Core.VaultApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // A 404 from the outer read is an expected miss, so it is logged at debug level and
            // reported as null.
            _logger.LogDebug("Secret not found at path: {Path}", path);
            return null;
        }
        catch (Exception ex) when (ex is not VaultSharp.Core.VaultApiException)
        {
            // Network or serializer errors also give null, but a VaultApiException with any status
            // other than 404 is not caught here and reaches the caller.
            _logger.LogWarning(ex, "Failed to read secret at path: {Path}", path);
            return null;
        }
    }
    
    /// <inheritdoc />
    public async Task SetSecretAsync<T>(
        string path,
        T value,
        CancellationToken cancellationToken = default)
        where T : class
    {
        // Normalize path (remove leading slash)
        var normalizedPath = path.TrimStart('/');

        // There is no try here, so serialization and write failures reach the caller, unlike the
        // read, delete and exists paths.
        var dataMap = VaultSecretSerializer.ToDataMap(value);

        // Write secret (upsert operation)
        await _vaultClient.V1.Secrets.KeyValue.V2.WriteSecretAsync(
            normalizedPath,
            dataMap,
            mountPoint: _options.MountPoint).ConfigureAwait(false);

        _logger.LogDebug("Secret written at path: {Path}", path);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteSecretAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        // A 404 counts as success, so deleting twice returns true both times; any other exception
        // is logged and turned into false.
        try
        {
            var normalizedPath = path.TrimStart('/');
            await _vaultClient.V1.Secrets.KeyValue.V2.DeleteSecretAsync(
                normalizedPath,
                mountPoint: _options.MountPoint).ConfigureAwait(false);

            _logger.LogDebug("Secret deleted at path: {Path}", path);
            return true;
        }
        catch (VaultSharp.Core.VaultApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            // Already deleted - idempotent success
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete secret at path: {Path}", path);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var normalizedPath = path.TrimStart('/');
            var secret = await _vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(
                normalizedPath,
                mountPoint: _options.MountPoint).ConfigureAwait(false);

            // A secret counts as present only when its data map is non-null; because every
            // exception also returns false, an unreachable Vault looks the same as a missing
            // secret.
            return secret?.Data?.Data is not null;
        }
        catch (VaultSharp.Core.VaultApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to check existence at path: {Path}",
                path);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseCredentials> GetDatabaseCredentialsAsync(
        string role,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get database credentials from Vault
            var secret = await _vaultClient.V1.Secrets.Database.GetCredentialsAsync(role).ConfigureAwait(false);

            // Construct connection string
            var connectionString =
                $"User ID={secret.Data.Username};Password={secret.Data.Password}";

            // ExpiresAt comes from the lease: a 3600-second lease expires one hour after
            // DateTime.UtcNow, while a duration of zero leaves it null; a null LeaseId becomes an
            // empty string.
            return new DatabaseCredentials
            {
                Username = secret.Data.Username,
                Password = secret.Data.Password,
                LeaseId = secret.LeaseId ?? string.Empty,
                ConnectionString = connectionString,
                ExpiresAt = secret.LeaseDurationSeconds > 0
                    ? DateTime.UtcNow.AddSeconds(secret.LeaseDurationSeconds)
                    : null
            };
        }
        catch (Exception ex)
        {
            // Every failure, including an unknown role, is rethrown as InvalidOperationException
            // naming the role, with the original exception kept as InnerException.
            throw new InvalidOperationException(
                $"Failed to get database credentials for role: {role}", ex);
        }
    }
}
