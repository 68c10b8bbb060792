using System.Data.Common;
using Microsoft.Extensions.Configuration;
using ValraVan.Configuration.Abstractions;
using Npgsql;

namespace ValraVan.Hosting.Standalone;

/// <summary>
/// Completes the connection strings of a standalone deployment by stamping in the per-install database password.
/// </summary>
/// <remarks>
/// <para>
/// The standalone profile runs an owned Postgres over TCP on the loopback interface, and a loopback listener is reachable by every process on the machine: the IANA range is all of <c>127/8</c>, and a managed cluster on a database-assigned port makes the other 64k of the port space count too. <c>trust</c> authentication — fine over a unix socket, which is permissionless by construction — is therefore off the table.
/// </para>
/// <para>
/// md5 is the honest scheme for a local cluster: the password is generated once per install, held in the encrypted sqlite secret store, and bootstrapped into an owning Postgres's SU role — which is materialised md5 because the bootstrap runs <c>--auth-local=trust</c>. The connection strings are pointed at that same SU predecessor, rather than at a second login role, because on managed hosts every additional login ever offered to the cluster has been observed to die within seconds of the first privileged connection; see <c>docs/STANDALONE.md</c>. Pointing the role and the password apart would work the day it is written and fail a week later for no visible reason.
/// </para>
/// <para>
/// The password is obtained from the secret store here rather than by asking <c>pg_native</c> for it, because this package already depends on <c>ValraVan.Configuration.Abstractions</c> and pulling in <c>pg_native</c> just to generate 32 random bytes would drag a native-interop library into a transitive shared dependency.
/// </para>
/// </remarks>
public static class StandalonePostgresPassword
{
    /// <summary>
    /// Where the password lives inside the standalone secret store.
    /// </summary>
    public const string SecretPath = "standalone/postgres/password";

    /// <summary>
    /// Only these keys receive the password; a connection string under any other key is left
    /// exactly as configured.
    /// </summary>
    private static readonly string[] ConnectionKeys =
    [
        "ConnectionStrings:Postgres",
        "ConnectionStrings:WorkflowPostgres",
        "ConnectionStrings:PostgresPrivileged",
    ];

    /// <summary>
    /// Ensures <see cref="SecretPath"/> holds a password, generating one on first run, and stamps it into every non-empty connection string in <paramref name="configuration"/>.
    /// </summary>
    /// <remarks>
    /// Synchronous because it runs once at container-build time, before the host pipeline exists; the secret store is local sqlite, so the blocking wait is not a thread-pool hazard.
    /// </remarks>
    public static string Apply(IConfigurationManager configuration, ISecretProvider secrets)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(secrets);

        // An empty stored value counts as absent, so a blank entry is replaced by a freshly
        // generated password rather than used as one.
        var password = secrets.GetSecretAsync<string>(SecretPath).GetAwaiter().GetResult();
        if (string.IsNullOrEmpty(password))
        {
            // base64url so the value survives being written into a connection string unescaped — '+', '/' and '=' are all legal in Npgsql's value syntax but each is a separate way to be wrong, and 32 random bytes does not need them.
            password = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            // The password is persisted before any connection string uses it, so a crash after
            // this point leaves the database and the next run agreeing on one value.
            secrets.SetSecretAsync(SecretPath, password).GetAwaiter().GetResult();
        }

        var overlay = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in ConnectionKeys)
        {
            var value = configuration[key];
            // Blank strings are not stamped: adding a bare Password to an unset key would make a
            // connection string appear configured when it is not.
            if (string.IsNullOrWhiteSpace(value)) continue;
            overlay[key] = WithPassword(value, password);
        }
        // The overlay is added as a later source, so its values win over the originals without
        // changing any file; with nothing to stamp, no empty source is added.
        if (overlay.Count > 0) configuration.AddInMemoryCollection(overlay);

        return password;
    }

    /// <summary>
    /// The same connection string with only <c>Password</c> replaced, every other keyword and its ordering preserved.
    /// </summary>
    /// <remarks>
    /// Keyword-level rather than a textual <c>Replace</c>, so a caller's choice of host, port, database or pooling options is never disturbed. Unparseable input is not caught here — the caller is about to connect with it and will name the real failure better than this could.
    /// </remarks>
    public static string WithPassword(string connectionString, string password)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString) { Password = password };
        return builder.ConnectionString;
    }
}
