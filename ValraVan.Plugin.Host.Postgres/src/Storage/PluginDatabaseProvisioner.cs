/*
 * Provisions a Postgres login role and a schema for one tenant and plugin, grants DML on that
 * schema, and runs the plugin's optional schema contributor migrations. EnsureProvisionedAsync
 * checks identifiers against the naming pattern and reads or creates the role password in the
 * secret provider. It then takes a session advisory lock keyed on the tenant role and calls
 * ExecuteBootstrapAsync, which creates or alters the role and issues the grants in one
 * transaction. A matching contributor's migrations then run on a privileged connection scoped to
 * the plugin schema, followed by renewed grants. A successful run is recorded in memory, so later
 * calls in the same process return early.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ValraVan.Configuration.Abstractions;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace ValraVan.Plugin.Host.Storage;

/// <summary>
/// Production <see cref="IPluginDatabaseProvisioner"/>: creates the per-plugin schema + role + grants
/// once, on grantee plugin activation (its own activation, NOT host migrations).
/// </summary>
internal sealed class PluginDatabaseProvisioner : IPluginDatabaseProvisioner
{
    private readonly ISecretProvider _secretProvider;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PluginDatabaseProvisioner> _logger;
    /// <summary>
    /// Contributors are looked up by the normalized plugin key, so a contributor is found only when
    /// its own PluginKey already equals that normalized form.
    /// </summary>
    private readonly Dictionary<string, IPluginSchemaContributor> _contributors;
    /// <summary>
    /// Serves as a concurrent set of provisioned tenant/plugin pairs; the byte value is never read.
    /// Entries are added only after a full successful run and are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _provisioned = new(StringComparer.Ordinal);

    public PluginDatabaseProvisioner(
        ISecretProvider secretProvider,
        IConfiguration configuration,
        ILogger<PluginDatabaseProvisioner> logger,
        IEnumerable<IPluginSchemaContributor>? contributors = null)
    {
        _secretProvider = secretProvider ?? throw new ArgumentNullException(nameof(secretProvider));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A null sequence becomes an empty dictionary, and ToDictionary throws at construction if
        // two contributors share a PluginKey.
        _contributors = (contributors ?? Array.Empty<IPluginSchemaContributor>())
            .ToDictionary(static c => c.PluginKey, StringComparer.Ordinal);
    }

    /// <summary>
    /// A missing privileged connection string only logs a warning and returns, while a missing host
    /// connection string or an identifier that fails the pattern throws. Two concurrent callers can
    /// both pass the in-memory check; the advisory lock then makes them run one after the other,
    /// and the bootstrap tolerates a rerun through IF NOT EXISTS and the ALTER ROLE branch.
    /// </summary>
    public async Task EnsureProvisionedAsync(string pluginKey, string tenantId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);

        // A privileged (DDL) connection — ConnectionStrings:PostgresPrivileged.
        var privileged = _configuration.GetConnectionString("PostgresPrivileged");
        if (string.IsNullOrWhiteSpace(privileged))
        {
            _logger.LogWarning("storage:relational provisioning skipped — no privileged connection configured (ConnectionStrings:PostgresPrivileged)");
            return;
        }

        var normalizedKey = PluginRelationalNaming.NormalizeKey(pluginKey);
        // The normalized key is interpolated into schema and role names in raw SQL, so it has to
        // match the pattern before any other use.
        if (!PluginRelationalNaming.NormalizedKeyPattern().IsMatch(normalizedKey))
        {
            throw new InvalidOperationException(
                $"Plugin key '{pluginKey}' normalizes to an unsafe schema identifier '{normalizedKey}'.");
        }

        // In-process fast-path: skips re-provisioning within this process.
        var cacheKey = tenantId + " " + normalizedKey;
        // This check comes before any secret or database work, so a hit costs nothing. A process
        // restart empties the set, which means provisioning runs again once per pair.
        if (_provisioned.ContainsKey(cacheKey)) return;

        // The schema owner: every per-plugin schema is created AUTHORIZATION <this> role,
        // derived from the normal (tenant) connection.
        var hostConn = _configuration.GetConnectionString("Postgres");
        if (string.IsNullOrWhiteSpace(hostConn))
            throw new InvalidOperationException(
                "ConnectionStrings:Postgres is not configured — cannot determine the schema-owner tenant role.");
        // The schema owner is the Username of the normal connection string. It is interpolated
        // into CREATE SCHEMA and ALTER DEFAULT PRIVILEGES, so it must match the same pattern.
        var tenantRole = new NpgsqlConnectionStringBuilder(hostConn).Username;
        if (string.IsNullOrWhiteSpace(tenantRole)
            || !PluginRelationalNaming.NormalizedKeyPattern().IsMatch(tenantRole))
            throw new InvalidOperationException(
                $"ConnectionStrings:Postgres Username '{tenantRole}' is not a safe role identifier.");

        var builder = new NpgsqlConnectionStringBuilder(privileged);
        // The privileged connection's Database takes priority. For example, a privileged string
        // with no Database and a host string with Database=app yields app.
        var database = builder.Database ?? new NpgsqlConnectionStringBuilder(hostConn).Database;
        if (string.IsNullOrWhiteSpace(database) || !PluginRelationalNaming.NormalizedKeyPattern().IsMatch(database))
        {
            throw new InvalidOperationException($"Target database '{database}' is not a safe identifier.");
        }

        // The vault path depends only on the plugin key, not the tenant, so every tenant's
        // provisioning for a plugin shares one password. The factory reads the same path.
        var vaultPath = PluginRelationalNaming.PasswordVaultPath(pluginKey);
        var secret = await _secretProvider.GetSecretAsync<PluginDbSecret>(vaultPath, ct).ConfigureAwait(false);
        var password = secret?.Password;
        // An existing password is reused, so ALTER ROLE keeps the credential the factory may
        // already hold. Only a missing or empty password is generated, and it is stored before the
        // role is touched.
        if (string.IsNullOrEmpty(password))
        {
            password = GeneratePassword();
            await _secretProvider.SetSecretAsync(vaultPath, new PluginDbSecret { Password = password }, ct).ConfigureAwait(false);
        }

        _contributors.TryGetValue(normalizedKey, out var contributor);

        // Pooling is off so the session-level advisory lock belongs to this physical connection;
        // disposing it ends the session and releases the lock.
        var lockCsb = new NpgsqlConnectionStringBuilder(privileged)
        {
            Database = database,
            Pooling = false,
        };
        await using var lockConn = new NpgsqlConnection(lockCsb.ConnectionString);
        await lockConn.OpenAsync(ct).ConfigureAwait(false);
        await using (var takeLock = new NpgsqlCommand(
                         "SELECT pg_advisory_lock(hashtext(@lockKey))", lockConn))
        {
            // hashtext turns the text key into the integer pg_advisory_lock needs. Because the key
            // is per tenant role, every provisioning run for plugins sharing that owner waits on
            // the same lock, across processes as well as threads.
            takeLock.Parameters.AddWithValue("lockKey", "gf-plugin-provision:" + tenantRole);
            await takeLock.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        try
        {
            // The bootstrap opens its own connection and transaction while this session lock stays
            // held on lockConn.
            await ExecuteBootstrapAsync(privileged, normalizedKey, tenantRole, database, password, contributor, ct).ConfigureAwait(false);

            // The plugin's own migrations run here, on the privileged connection with the
            // plugin schema as search path. Failure is thrown: a half-provisioned schema is
            // never silently handed out.
            if (contributor != null)
            {
                var schema = PluginRelationalNaming.SchemaName(normalizedKey);
                var role = PluginRelationalNaming.RoleName(normalizedKey);
                // Connecting as the privileged user with search_path set to the plugin schema
                // makes the contributor's unqualified DDL create objects there, owned by that
                // user.
                var migrateCsb = new NpgsqlConnectionStringBuilder(privileged)
                {
                    Database = database,
                    SearchPath = schema,   // bare DDL lands in the plugin schema
                };
                await using var migrateConn = new NpgsqlConnection(migrateCsb.ConnectionString);
                await migrateConn.OpenAsync(ct).ConfigureAwait(false);
                await contributor.ApplyMigrationsAsync(migrateConn, ct).ConfigureAwait(false);

                // Re-assert the DML grant on any table the contributor created: DML only — never
                // DROP / TRUNCATE / REFERENCES / TRIGGER. The privileged username is validated as a
                // safe identifier before interpolating.
                var privilegedUser = new NpgsqlConnectionStringBuilder(privileged).Username;
                // Tables from the migrations are owned by the privileged user, not the tenant role
                // the bootstrap's default privileges cover, so the default privileges below are
                // declared FOR ROLE this user.
                if (string.IsNullOrWhiteSpace(privilegedUser)
                    || !PluginRelationalNaming.NormalizedKeyPattern().IsMatch(privilegedUser))
                    throw new InvalidOperationException(
                        $"Privileged Username '{privilegedUser}' is not a safe role identifier.");
                // GRANT ON ALL TABLES/SEQUENCES covers objects the migrations just created; ALTER
                // DEFAULT PRIVILEGES covers objects this user creates later in the schema.
                await using (var csr = new NpgsqlCommand(
                                 $"GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA {schema} TO {role};\n" +
                                 $"GRANT USAGE, SELECT ON ALL SEQUENCES IN SCHEMA {schema} TO {role};\n" +
                                 $"ALTER DEFAULT PRIVILEGES FOR ROLE {privilegedUser} IN SCHEMA {schema}\n" +
                                 $"    GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO {role};\n" +
                                 $"ALTER DEFAULT PRIVILEGES FOR ROLE {privilegedUser} IN SCHEMA {schema}\n" +
                                 $"    GRANT USAGE, SELECT ON SEQUENCES TO {role};",
                                 migrateConn))
                    await csr.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

                _logger.LogInformation(
                    "Applied plugin migrations for {Schema} (tenant {Tenant})", schema, tenantId);
            }
        }
        finally
        {
            try
            {
                await using var unlockCmd = new NpgsqlCommand(
                    "SELECT pg_advisory_unlock(hashtext(@lockKey))", lockConn);
                unlockCmd.Parameters.AddWithValue("lockKey", "gf-plugin-provision:" + tenantRole);
                // CancellationToken.None lets the unlock still be attempted when the caller's
                // token has already been cancelled.
                await unlockCmd.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Best-effort: closing the (non-pooled) lock connection drops the session lock.
            }
        }

        // This point is reached only when bootstrap, migrations and grants all finish without
        // throwing, so a failed pair stays unrecorded and the next call retries.
        _provisioned.TryAdd(cacheKey, 0);
        _logger.LogInformation(
            "Provisioned plugin relational schema {Schema} + role {Role} (tenant {Tenant})",
            PluginRelationalNaming.SchemaName(normalizedKey), PluginRelationalNaming.RoleName(normalizedKey), tenantId);
    }

    /// <summary>
    /// Creates the least-privileged role, its schema (owned by the host tenant role), and all grants.
    /// The interpolated identifiers are PluginRelationalNaming.NormalizedKeyPattern()-filtered
    /// (normalizedKey/tenantRole/database); the password is quoted; contributor SQL is appended as-is.
    /// </summary>
    private static async Task ExecuteBootstrapAsync(string privilegedConn, string normalizedKey, string tenantRole, string database, string password, IPluginSchemaContributor? contributor, CancellationToken ct)
    {
        var role = PluginRelationalNaming.RoleName(normalizedKey);
        var schema = PluginRelationalNaming.SchemaName(normalizedKey);

        await using var conn = new NpgsqlConnection(
            new NpgsqlConnectionStringBuilder(privilegedConn) { Database = database }.ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // All role and grant statements share this transaction, so any failure rolls back the
        // whole bootstrap; disposal without commit rolls back.
        await using var bootstrapTx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        await using (var bootstrapLock = new NpgsqlCommand(
                         "SELECT pg_advisory_xact_lock(hashtext(@lockKey))", conn, bootstrapTx))
        {
            // This lock is transaction-scoped and released at commit or rollback. Its key prefix
            // differs from the session lock held on the other connection, so the two never wait on
            // each other.
            bootstrapLock.Parameters.AddWithValue("lockKey", "gf-plugin-bootstrap:" + tenantRole);
            await bootstrapLock.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using var roleCheck = new NpgsqlCommand("SELECT 1 FROM pg_roles WHERE rolname = @role", conn, bootstrapTx);
        roleCheck.Parameters.AddWithValue("role", role);
        // ExecuteScalarAsync yields null when no row matches. CREATE ROLE fails on an existing
        // role, so an existing role takes the ALTER branch, which also resets its password.
        var roleExists = (await roleCheck.ExecuteScalarAsync(ct).ConfigureAwait(false)) != null;
        // Postgres role commands take no bind parameters, so the password becomes a literal with
        // single quotes doubled; for example ab'c becomes 'ab''c'.
        var quotedPw = "'" + password.Replace("'", "''", StringComparison.Ordinal) + "'";
        var roleSql = roleExists
            ? $"ALTER ROLE {role} WITH LOGIN PASSWORD {quotedPw}"
            : $"CREATE ROLE {role} LOGIN PASSWORD {quotedPw}";
        await using (var roleCmd = new NpgsqlCommand(roleSql, conn, bootstrapTx))
            await roleCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        // One role + one schema (owned by the tenant role) + least-privileged DML (CONNECT/USAGE/DML+SEQUENCE
        // grants) + REVOKE ALL on shared public + ALTER ROLE SET search_path + revoke public CREATE.
        var grantsBuilder = new StringBuilder($"""
                CREATE EXTENSION IF NOT EXISTS btree_gist;
                ALTER ROLE {role} SET search_path = {schema};
                CREATE SCHEMA IF NOT EXISTS {schema} AUTHORIZATION {tenantRole};
                GRANT CONNECT ON DATABASE {database} TO {role};
                REVOKE ALL ON SCHEMA public FROM {role};
                REVOKE CREATE ON SCHEMA public FROM PUBLIC;
                GRANT USAGE ON SCHEMA {schema} TO {role};
                GRANT SELECT, INSERT, UPDATE, DELETE ON ALL TABLES IN SCHEMA {schema} TO {role};
                GRANT USAGE, SELECT ON ALL SEQUENCES IN SCHEMA {schema} TO {role};
                ALTER DEFAULT PRIVILEGES FOR ROLE {tenantRole} IN SCHEMA {schema}
                    GRANT SELECT, INSERT, UPDATE, DELETE ON TABLES TO {role};
                ALTER DEFAULT PRIVILEGES FOR ROLE {tenantRole} IN SCHEMA {schema}
                    GRANT USAGE, SELECT ON SEQUENCES TO {role};
                """);
        // The contributor's extra SQL joins the same batch and transaction, so its failure also
        // rolls back the role and grants.
        var additional = contributor?.AdditionalPrivilegedSql(schema, database);
        if (additional is { Length: > 0 }) grantsBuilder.Append(additional);
        var grantsSql = grantsBuilder.ToString();
        await using var grantCmd = new NpgsqlCommand(grantsSql, conn, bootstrapTx);
        await grantCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

        await bootstrapTx.CommitAsync(ct).ConfigureAwait(false);
    }

    private static string GeneratePassword()
    {
        // 24 bytes encode to exactly 32 Base64 characters with no padding. Swapping '+' and '/'
        // for '-' and '_' leaves only letters, digits, '-' and '_', so the trim never removes
        // anything.
        var bytes = new byte[24];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
