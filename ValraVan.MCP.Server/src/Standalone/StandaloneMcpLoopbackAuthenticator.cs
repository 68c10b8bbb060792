using System.Security.Cryptography;
using System.Text;
using ValraVan.Infrastructure.Standalone;

namespace ValraVan.MCP.Server.Standalone;

/// <summary>
/// Holds the loopback bearer token of a standalone host: read from <c>~/.valravan/mcp-token</c>,
/// or created there (owner-only) on first start. Callers presenting it are served as the single
/// pinned principal.
/// </summary>
public sealed class StandaloneMcpLoopbackAuthenticator
{
    public const string TokenFileName = "mcp-token";

    private readonly byte[] _tokenHash;

    public StandaloneMcpLoopbackAuthenticator(ILogger<StandaloneMcpLoopbackAuthenticator> logger)
        : this(StandaloneHome.For(TokenFileName), logger)
    {
    }

    public StandaloneMcpLoopbackAuthenticator(string tokenPath, ILogger? logger = null)
    {
        TokenPath = tokenPath;
        var token = File.Exists(tokenPath) ? File.ReadAllText(tokenPath).Trim() : string.Empty;
        if (token.Length == 0)
        {
            token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tokenPath))!);
            File.WriteAllText(tokenPath, token);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(tokenPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            logger?.LogInformation("Standalone MCP loopback token created at {Path}", tokenPath);
        }

        _tokenHash = SHA256.HashData(Encoding.UTF8.GetBytes(token));
    }

    /// <summary>Where the token is kept.</summary>
    public string TokenPath { get; }

    /// <summary>
    /// The credential of an <c>Authorization: Bearer &lt;token&gt;</c> header value (scheme
    /// case-insensitive), or null for any other form.
    /// </summary>
    public static string? ParseBearer(string? authorizationHeader)
    {
        const string prefix = "Bearer ";
        if (string.IsNullOrWhiteSpace(authorizationHeader)
            || !authorizationHeader.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var token = authorizationHeader[prefix.Length..].Trim();
        return token.Length == 0 ? null : token;
    }

    /// <summary>True when <paramref name="token"/> is the loopback token (fixed-time compare).</summary>
    public bool Validate(string? token) =>
        !string.IsNullOrEmpty(token)
        && CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(token)), _tokenHash);
}
