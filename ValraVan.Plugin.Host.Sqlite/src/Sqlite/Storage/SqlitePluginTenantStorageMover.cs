/*
 * Renames a tenant's plugin SQLite files in the plugins directory beside the host database so they
 * carry a new tenant prefix. The directory is derived from ConnectionStrings:Sqlite the same way
 * the store factory places its files, then each file named with the old normalized tenant plus a
 * dot is renamed. The work runs synchronously and returns a completed task holding the count of
 * renamed files.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Plugin.Abstractions.Storage;
using ValraVan.Plugin.Host.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Sqlite.Storage;

/// <summary>
/// SQLite plugin tenant-storage mover. Each tenant's plugin databases live in
/// <c>plugins/&lt;tenant&gt;.&lt;plugin&gt;.db</c> files next to the host
/// database, so the move renames the files sharing the old tenant prefix to
/// the new one.
/// </summary>
public sealed class SqlitePluginTenantStorageMover : IPluginTenantStorageMover
{
    private IConfiguration _configuration;
    private ILogger<SqlitePluginTenantStorageMover> _logger;

    public SqlitePluginTenantStorageMover(
        IConfiguration configuration,
        ILogger<SqlitePluginTenantStorageMover> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public Task<int> MoveAsync(
        string oldTenantId,
        string newTenantId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldTenantId);
        ArgumentException.ThrowIfNullOrWhiteSpace(newTenantId);

        string? directory = SandboxDirectory();

        // No configured or existing plugins directory means there is nothing to move, so the
        // result is 0.
        if (directory is not null &&
            Directory.Exists(directory))
        {

            string from = PluginRelationalNaming.NormalizeKey(oldTenantId);
            string to = PluginRelationalNaming.NormalizeKey(newTenantId);

            // Two ids that normalize alike map to the same file names, so renaming would change
            // nothing.
            if (string.Equals(
                    from,
                    to,
                    StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "Plugin sandbox files already sit under '{Normalized}' for both tenants — nothing to move.",
                    from);
                return Task.FromResult(0);
            }

            int moved = 0;

            // The dot after the prefix keeps tenant "acme" from matching files of tenant "acme2".
            foreach (string sourcePath in Directory.EnumerateFiles(directory, from + ".*"))
            {
                // Cancellation is checked per file; files renamed before it stay renamed.
                cancellationToken.ThrowIfCancellationRequested();
                string fileName = Path.GetFileName(sourcePath);
                // Keeps everything after the old prefix, e.g. from "acme", to "beta":
                // "acme.billing.db" becomes "beta.billing.db".
                string renamedName = string.Concat(to.AsSpan(), fileName.AsSpan(from.Length));
                string destinationPath = Path.Combine(directory, renamedName);
                // Throwing here leaves any earlier files in this loop already renamed.
                if (File.Exists(destinationPath))
                {
                    throw new InvalidOperationException(
                        $"Refusing to move plugin storage: '{destinationPath}' already exists, so '{fileName}' " +
                        "would replace another tenant's database.");
                }

                File.Move(sourcePath, destinationPath);

                moved++;
            }

            _logger.LogInformation(
                "Moved {Count} plugin sandbox file(s) from '{From}' to '{To}'.",
                moved,
                from,
                to);

            return Task.FromResult(moved);
        }

        return Task.FromResult(0);
    }

    private string? SandboxDirectory()
    {
        string? hostConnection = _configuration.GetConnectionString("Sqlite");
        // A missing connection string or Data Source yields null, which MoveAsync treats as
        // nothing to move.
        if (string.IsNullOrWhiteSpace(hostConnection))
        {
            return null;
        }

        string? hostPath = new SqliteConnectionStringBuilder(hostConnection).DataSource;
        if (string.IsNullOrWhiteSpace(hostPath))
        {
            return null;
        }

        // For example, "Data Source=/data/host.db" gives "/data/plugins".
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(hostPath)) ?? ".", "plugins");
    }
}
