using System;
using System.Net.Http;
using System.Security;
using VaultSharp;
using VaultSharp.V1.AuthMethods;
using VaultSharp.V1.AuthMethods.AppRole;
using VaultSharp.V1.AuthMethods.Token;
using Microsoft.Extensions.Logging;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Factory for creating and configuring VaultSharp clients.
/// </summary>
public static class VaultClientFactory
{
    /// <summary>
    /// Creates a VaultClient configured from the provided options.
    /// </summary>
    /// <param name="options">The Vault options.</param>
    /// <param name="logger">Optional logger for TLS configuration messages.</param>
    /// <returns>A configured VaultClient instance.</returns>
    public static IVaultClient Create(VaultOptions options, ILogger? logger = null)
    {
        // A relative or malformed Address throws UriFormatException before the HTTPS check runs.
        var uri = new Uri(options.Address);

        // Security: Enforce HTTPS when RequireHttps is true (default)
        // This prevents accidental token transmission over unencrypted connections.
        // Set RequireHttps=false only for local development (localhost).
        if (options.RequireHttps &&
            uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
            !IsLocalhost(uri))
        {
            // Only plain http is rejected; https and other schemes pass, and so do loopback hosts
            // even when RequireHttps is true.
            throw new SecurityException(
                $"Vault address must use HTTPS when RequireHttps is enabled. " +
                $"Address: {uri.Scheme}://{uri.Host}. " +
                $"Set RequireHttps=false only for local development.");
        }

        // Build authentication method
        IAuthMethodInfo authMethod = BuildAuthMethod(options);

        // Configure HttpClient with TLS validation
        var handler = VaultTlsHandlerFactory.BuildHandler(options, logger);

        // Create client settings
        var settings = new VaultClientSettings(options.Address, authMethod)
        {
            MyHttpClientProviderFunc = _ => new HttpClient(handler)
            {
                Timeout = options.Timeout
            }
        };

        // Set X-Vault-Namespace header for Enterprise multi-tenant isolation
        if (!string.IsNullOrWhiteSpace(options.Namespace))
        {
            // Whitespace-only namespaces are ignored, so no empty namespace header is sent.
            settings.Namespace = options.Namespace;

            if (logger != null)
            {
                // Called as a static method instead of an extension method, so no using directive
                // for LoggerExtensions is needed.
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(
                    logger,
                    "Vault namespace configured: {Namespace}",
                    options.Namespace);
            }
        }

        return new VaultClient(settings);
    }

    /// <summary>
    /// Builds the authentication method from options.
    /// </summary>
    private static IAuthMethodInfo BuildAuthMethod(VaultOptions options)
    {
        // Prefer Token auth if available (for dev environments)
        if (!string.IsNullOrWhiteSpace(options.Token))
        {
            // Token wins whenever it is set, and RoleId and SecretId are then ignored.
            return new TokenAuthMethodInfo(options.Token);
        }

        // Fall back to AppRole for production (RoleId + SecretId required)
        return new AppRoleAuthMethodInfo(options.RoleId!, options.SecretId!);
    }

    /// <summary>
    /// Checks if the URI points to localhost (for development environments).
    /// </summary>
    private static bool IsLocalhost(Uri uri)
    {
        // Uri.Host gives the IPv6 loopback in brackets, so the "::1" comparison may not match a
        // bracketed form; only the exact strings shown are treated as local.
        return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               uri.Host == "127.0.0.1" ||
               uri.Host == "::1";
    }
}
