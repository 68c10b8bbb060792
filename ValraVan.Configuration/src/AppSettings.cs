namespace ValraVan.Configuration;

using ValraVan.Configuration.Abstractions;
using System.Text.Json.Serialization;

/// <summary>
/// Root configuration for ValraVan platform.
/// Uses SecureValue for sensitive fields with Vault-by-default resolution.
/// </summary>
public class AppSettings
{
    public string ApplicationName { get; set; } = "ValraVan";
    public string Environment { get; set; } = "Development";
    public string Version { get; set; } = "1.0.0";

    public DatabaseConfiguration Database { get; set; } = new();
    public OAuthConfiguration OAuth { get; set; } = new();
    public ExternalServicesConfiguration ExternalServices { get; set; } = new();
    public EncryptionConfiguration Encryption { get; set; } = new();
    /// <summary>
    /// Keyed by tenant identifier; an empty dictionary means no per-tenant settings.
    /// </summary>
    public Dictionary<string, TenantConfiguration> Tenants { get; set; } = new();
    public JwtConfiguration Jwt { get; set; } = new();
    public RedisConfiguration Redis { get; set; } = new();
}

/// <summary>
/// JWT configuration — signing key is a SecureValue resolved from Vault.
/// </summary>
public class JwtConfiguration
{
    public string Issuer { get; set; } = "https://api.ValraVan.example";
    public string Audience { get; set; } = "ValraVan-api";

    /// <summary>
    /// The converter keeps the value as a reference when serialized, so settings can be read and
    /// written without holding the secret.
    /// </summary>
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? SigningKey { get; set; }
    
    public int ExpirationMinutes { get; set; } = 60;

    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? RefreshTokenSecret { get; set; }
}

/// <summary>
/// Database configuration with SecureValue password.
/// </summary>
public class DatabaseConfiguration
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "ValraVan";
    public string Username { get; set; } = "ValraVan_user";

    /// <summary>
    /// Direct connection string ref (vault: URI). When set, overrides Host/Port/etc.
    /// </summary>
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? ConnectionString { get; set; }

    /// <summary>
    /// Password as a secure value, defaults to vault reference.
    /// </summary>
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string> Password { get; set; } = new SecureValue<string>("vault:secrets/database/password");

    /// <summary>
    /// Resolves the connection string, using Secret Provider to resolve the password.
    /// </summary>
    public async Task<string> BuildConnectionStringAsync(
        ISecretProvider secretProvider)
    {
        // If explicit connection string is a secure value, resolve it
        if (this.ConnectionString is not null)
        {
            // An explicit connection string wins outright: Host, Port, Database, Username and
            // Password are ignored and only the connection string itself is resolved.
            string? explicitConnStr = null;
            await this.ConnectionString.RevealAsync(async cs =>
            {
                explicitConnStr = cs;
                await Task.CompletedTask.ConfigureAwait(false);
            }, secretProvider).ConfigureAwait(false);
            return explicitConnStr!;
        }

        string? connStr = null;
        // The connection string is only assembled inside the reveal callback, so the plain
        // password is handled only in that scope.
        await this.Password.RevealAsync(async pwd =>
        {
            // Keys follow the Npgsql style; with the defaults this yields
            // "Host=localhost;Port=5432;Database=ValraVan;Username=ValraVan_user;Password=<secret>".
            connStr = $"Host={this.Host};Port={this.Port};Database={this.Database};Username={this.Username};Password={pwd}";
            await Task.CompletedTask.ConfigureAwait(false);
        }, secretProvider).ConfigureAwait(false);
        // Non-null only because the callback above has run; if RevealAsync returned without
        // invoking it, this would return null.
        return connStr!;
    }
}

/// <summary>
/// OAuth2/OIDC configuration — ClientSecret is a SecureValue.
/// </summary>
public class OAuthConfiguration
{
    public string Authority { get; set; } = "https://login.microsoftonline.com/";
    /// <summary>
    /// No default: stays null unless bound from configuration.
    /// </summary>
    public string TenantId { get; set; }
    public string ClientId { get; set; }

    /// <summary>
    /// Client secret — never stored in plain text in config files.
    /// </summary>
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? ClientSecret { get; set; }

    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? SigningKey { get; set; }

    public string[] Scopes { get; set; } = new[] { "openid", "profile", "email" };
}

/// <summary>
/// External services configuration — all API keys are SecureValues.
/// </summary>
public class ExternalServicesConfiguration
{
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? OpenAiApiKey { get; set; }

    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? SendGridApiKey { get; set; }

    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? StripeSecretKey { get; set; }
    /// <summary>
    /// Publishable keys are meant for clients, so this one stays plain text rather than a
    /// SecureValue.
    /// </summary>
    public string? StripePublishableKey { get; set; }

    /// <summary>
    /// Webhook secrets per provider, all as SecureValue references.
    /// </summary>
    [JsonConverter(typeof(SecureValue<Dictionary<string, string>>.JsonConverter))]
    public SecureValue<Dictionary<string, string>>? WebhookSecrets { get; set; }
}

/// <summary>
/// Encryption configuration — key material is a SecureValue.
/// </summary>
public class EncryptionConfiguration
{
    public string Algorithm { get; set; } = "AES-256-GCM";
    public int KeyRotationDays { get; set; } = 90;

    /// <summary>
    /// Master encryption key. Always a SecureValue.
    /// </summary>
    [JsonConverter(typeof(SecureValue<byte[]>.JsonConverter))]
    public SecureValue<byte[]>? MasterKey { get; set; }

    /// <summary>
    /// Per-tenant encryption keys indexed by tenant ID.
    /// </summary>
    [JsonConverter(typeof(SecureValue<Dictionary<string, byte[]>>.JsonConverter))]
    public SecureValue<Dictionary<string, byte[]>>? TenantKeys { get; set; }

    /// <summary>
    /// Certificate private key for signing.
    /// </summary>
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? CertificatePrivateKey { get; set; }
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? CertificatePassword { get; set; }
}

/// <summary>
/// Redis configuration with SecureValue password.
/// </summary>
public class RedisConfiguration
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 6379;
    public int Database { get; set; } = 0;
    public int ConnectTimeout { get; set; } = 5000;

    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? Password { get; set; }
    public bool UseSsl { get; set; }

    /// <summary>
    /// Resolves the connection string with secrets.
    /// </summary>
    public async Task<string> GetConnectionStringAsync(
        ISecretProvider secretProvider)
    {
        // With the defaults this starts as "localhost:6379,database=0,connectTimeout=5000"; the
        // timeout is in milliseconds.
        var connStr = $"{this.Host}:{this.Port},database={this.Database},connectTimeout={this.ConnectTimeout}";

        if (this.UseSsl)
        {
            // Options are appended comma-separated in a fixed order: ssl before password.
            connStr += ",ssl=true";
        }

        // A null Password means no password option at all, and the secret provider is never
        // called.
        if (this.Password is not null)
        {
            await this.Password.RevealAsync(async pwd =>
            {
                // The password is appended inside the callback so it is joined to the string only
                // while revealed.
                connStr = connStr + ",password=" + pwd;
                await Task.CompletedTask.ConfigureAwait(false);
            }, secretProvider).ConfigureAwait(false);
        }

        return connStr;
    }
}

/// <summary>
/// Per-tenant configuration with encrypted credentials.
/// </summary>
public class TenantConfiguration
{
    public string TenantId { get; set; }
    public string TenantName { get; set; }
    public string Plan { get; set; }

    /// <summary>
    /// Tenant database credentials reference.
    /// </summary>
    [JsonConverter(typeof(SecureValue<DatabaseCredentials>.JsonConverter))]
    public SecureValue<DatabaseCredentials>? DatabaseCredentials { get; set; }

    /// <summary>
    /// Tenant encryption key reference.
    /// </summary>
    [JsonConverter(typeof(SecureValue<string>.JsonConverter))]
    public SecureValue<string>? EncryptionKey { get; set; }

    /// <summary>
    /// API keys per provider for this tenant.
    /// </summary>
    [JsonConverter(typeof(SecureValue<Dictionary<string, string>>.JsonConverter))]
    public SecureValue<Dictionary<string, string>>? ApiKeys { get; set; }
}
