using System.Text.Json.Serialization;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Configuration options for Vault secret resolver.
/// </summary>
public class VaultOptions
{
    /// <summary>
    /// Path to a custom CA certificate bundle (PEM format).
    /// If null, uses the system certificate store.
    /// Use this for enterprise Vault with custom CAs.
    /// </summary>
    public string? CaCertificatePath { get; set; }

    /// <summary>
    /// Vault server address (e.g., "http://localhost:8200").
    /// </summary>
    public string Address { get; set; } = "http://localhost:8200";

    /// <summary>
    /// Mount point for the KV secrets engine (default: "secret").
    /// </summary>
    public string MountPoint { get; set; } = "secret";

    /// <summary>
    /// KV secrets engine version (1 or 2, default: 2).
    /// </summary>
    public int KvVersion { get; set; } = 2;

    /// <summary>
    /// Authentication method for Vault access.
    /// Only specify one: RoleId+SecretId OR Token (for dev).
    /// For production, use AppRole with RoleId + SecretId.
    /// </summary>
    [JsonIgnore]
    public string? RoleId { get; set; }

    /// <summary>
    /// Excluded from JSON serialization along with Token and RoleId, so credentials are not written
    /// out.
    /// </summary>
    [JsonIgnore]
    public string? SecretId { get; set; }

    [JsonIgnore]
    public string? Token { get; set; }

    /// <summary>
    /// When set, this is sent as the X-Vault-Namespace header; whitespace-only values are ignored.
    /// </summary>
    public string? Namespace { get; set; }

    /// <summary>
    /// Request timeout for Vault API calls (default: 30 seconds).
    /// </summary>
    [JsonConverter(typeof(TimeSpanConverter))]
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether to validate TLS certificates (default: true).
    /// Should always be true in production.
    /// </summary>
    public bool ValidateCertificate { get; set; } = true;

    /// <summary>
    /// Whether to require HTTPS for Vault communications.
    /// When true, throws SecurityException if Address uses http:// protocol.
    /// Default: true - production environments should never use insecure connections.
    /// Set to false ONLY for local development or isolated test environments.
    /// </summary>
    public bool RequireHttps { get; set; } = true;

    /// <summary>
    /// Default time-to-live for cached secrets (0 = no expiration).
    /// </summary>
    [JsonConverter(typeof(TimeSpanConverter))]
    public TimeSpan DefaultTTL { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Minimum allowed TTL to prevent API rate limit issues (default: 5 minutes).
    /// </summary>
    [JsonConverter(typeof(TimeSpanConverter))]
    public TimeSpan MinimumTTL { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Whether to use stale cached value as fallback when Vault is unavailable (default: true).
    /// </summary>
    public bool UseCacheFallbackOnError { get; set; } = true;

    /// <summary>
    /// Maximum number of retry attempts on transient errors (default: 3).
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Base delay between retry attempts with exponential backoff (default: 2 seconds).
    /// </summary>
    [JsonConverter(typeof(TimeSpanConverter))]
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Maps JWT 'groups' claims to Vault auth mounts.
    /// Key: JWT group name (e.g., "tenant-a", "infra-team")
    /// Value: Vault auth mount path (e.g., "/v1/auth/jwt/login", "/v1/auth/infra_login")
    /// </summary>
    public Dictionary<string, TenantAuthMapping> TenantAuthMappings { get; set; } = new();

    /// <summary>
    /// Validates the options and throws ArgumentException for invalid configurations.
    /// </summary>
    public void Validate()
    {
        // Validate checks options before any client use; the order of the checks decides which
        // error is reported first.
        if (string.IsNullOrWhiteSpace(Address))
        {
            throw new ArgumentException("Vault address is required", nameof(Address));
        }

        if (string.IsNullOrWhiteSpace(MountPoint))
        {
            throw new ArgumentException("Mount point is required", nameof(MountPoint));
        }

        // With the defaults, DefaultTTL 15 min against MinimumTTL 5 min passes; 2 min fails, and 0
        // passes because it means no expiry.
        if (DefaultTTL > TimeSpan.Zero && DefaultTTL < MinimumTTL)
        {
            throw new ArgumentException($"TTL must be at least {MinimumTTL.TotalMinutes} minutes or TimeSpan.Zero for no expiration", nameof(DefaultTTL));
        }

        // A whitespace-only token counts as missing, so RoleId and SecretId are then both
        // required.
        if (string.IsNullOrWhiteSpace(Token))
        {
            if (string.IsNullOrWhiteSpace(RoleId) || string.IsNullOrWhiteSpace(SecretId))
            {
                throw new ArgumentException("Either Token or (RoleId + SecretId) must be provided for authentication");
            }
        }

        if (KvVersion != 1 && KvVersion != 2)
        {
            throw new ArgumentException("KvVersion must be 1 or 2", nameof(KvVersion));
        }

        // A zero or negative timeout is rejected.
        if (Timeout <= TimeSpan.Zero)
        {
            throw new ArgumentException("Timeout must be greater than zero", nameof(Timeout));
        }
    }

    /// <summary>
    /// Returns a copy of these options.
    /// </summary>
    /// <returns>A new VaultOptions instance with the same values.</returns>
    public VaultOptions Clone()
    {
        // The dictionary is copied but the TenantAuthMapping objects inside it are shared with the
        // original.
        return new VaultOptions
        {
            Address = Address,
            MountPoint = MountPoint,
            KvVersion = KvVersion,
            Timeout = Timeout,
            ValidateCertificate = ValidateCertificate,
            CaCertificatePath = CaCertificatePath,
            RequireHttps = RequireHttps,
            RoleId = RoleId,
            SecretId = SecretId,
            Token = Token,
            DefaultTTL = DefaultTTL,
            MinimumTTL = MinimumTTL,
            UseCacheFallbackOnError = UseCacheFallbackOnError,
            MaxRetries = MaxRetries,
            RetryDelay = RetryDelay,
            Namespace = Namespace,
            TenantAuthMappings = new Dictionary<string, TenantAuthMapping>(TenantAuthMappings)
        };
    }

    /// <summary>
    /// Clears sensitive fields (authentication tokens) for safe logging or storage.
    /// </summary>
    public void ClearSensitiveFields()
    {
        // Clearing these leaves the options unable to pass Validate.
        Token = null;
        SecretId = null;
        RoleId = null;
    }

    /// <summary>
    /// Returns a string representation of these options with sensitive data redacted.
    /// Safe to use in logging, exceptions, and exports.
    /// </summary>
    public override string ToString()
    {
        // Only whether a credential is null is shown; an empty string still prints REDACTED.
        return $"VaultOptions {{ Address={Address}, MountPoint={MountPoint}, KvVersion={KvVersion}, " +
               $"Token={(Token == null ? "<null>" : "REDACTED")}, " +
               $"RoleId={(RoleId == null ? "<null>" : "REDACTED")}, " +
               $"SecretId={(SecretId == null ? "<null>" : "REDACTED")}, " +
               $"DefaultTTL={DefaultTTL}, RequireHttps={RequireHttps} }}";
    }
}

/// <summary>
/// Maps a JWT group to its dedicated Vault auth mount.
/// </summary>
public class TenantAuthMapping
{
    /// <summary>
    /// Vault auth mount path to use for this tenant.
    /// Example: "/v1/auth/jwt/login", "/v1/auth/infra_login"
    /// </summary>
    public string AuthPath { get; set; } = "/v1/auth/jwt/login";

    /// <summary>
    /// Vault role name to assume upon login.
    /// </summary>
    public string Role { get; set; } = string.Empty;
}

/// <summary>
/// Custom JSON converter for TimeSpan values stored as strings.
/// </summary>
public class TimeSpanConverter : JsonConverter<TimeSpan>
{
    public override TimeSpan Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var value = reader.GetString();
        if (string.IsNullOrWhiteSpace(value))
        {
            // Null or blank strings read as zero, which for DefaultTTL means no expiry.
            return TimeSpan.Zero;
        }

        // Try parsing as TimeSpan string (e.g., "00:15:00" or "15:00:00")
        if (TimeSpan.TryParse(value, out var timeSpan))
        {
            // The input is parsed with the current culture's TimeSpan format rules.
            return timeSpan;
        }

        // Fall back to 15 minutes when the value cannot be parsed
        return TimeSpan.FromMinutes(15);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, TimeSpan value, System.Text.Json.JsonSerializerOptions options)
    {
        // Written in the "c" format, for example "00:15:00", which Read parses back.
        writer.WriteStringValue(value.ToString());
    }
}
