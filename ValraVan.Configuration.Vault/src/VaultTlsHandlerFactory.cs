/*
 * Builds the HttpClientHandler for Vault connections and picks one of three certificate policies
 * from the options. With ValidateCertificate off, a callback accepts every server certificate.
 * With a CA path set, that CA is loaded once and a callback adds it as the only trust anchor.
 * Otherwise no callback is set and the platform's default validation applies.
 */
using System.Security.Cryptography.X509Certificates;
using ValraVan.Configuration.Vault;
using Microsoft.Extensions.Logging;

namespace ValraVan.Configuration.Vault;

internal static class VaultTlsHandlerFactory
{
    /// <summary>
    /// Builds an HttpClientHandler configured with secure certificate validation.
    /// </summary>
    /// <param name="options">Vault options</param>
    /// <param name="logger">Logger for warnings</param>
    /// <returns>Configured HttpClientHandler</returns>
    public static HttpClientHandler BuildHandler(VaultOptions options, ILogger? logger)
    {
        var handler = new HttpClientHandler();

        // Security: Disable certificate validation ONLY in development
        if (!options.ValidateCertificate)
        {
            // WARNING: Only for development/testing!
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                return true;
            };

            logger?.LogWarning(
                "Vault certificate validation is DISABLED. " +
                "Enable ValidateCertificate in production!");
        }
        else if (!string.IsNullOrWhiteSpace(options.CaCertificatePath))
        {
            // Production: Custom CA certificate
            if (!File.Exists(options.CaCertificatePath))
            {
                // A missing CA file fails when the handler is built, not at the first TLS
                // handshake.
                throw new FileNotFoundException(
                    $"CA certificate file not found: {options.CaCertificatePath}",
                    options.CaCertificatePath);
            }

            var caCert = X509CertificateLoader.LoadCertificateFromFile(options.CaCertificatePath);

            logger?.LogInformation(
                "Using custom CA certificate: {CaCertPath}, Subject={Subject}",
                options.CaCertificatePath,
                caCert.Subject);

            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                // A certificate the platform already accepts needs no custom check.
                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                {
                    return true;
                }

                // The custom CA only extends chain trust; host name and certificate presence must still hold
                if ((sslPolicyErrors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) !=
                    System.Net.Security.SslPolicyErrors.None)
                {
                    return false;
                }

                if (cert != null && chain != null)
                {
                    // CustomRootTrust anchors the rebuilt chain only on the certificates in
                    // CustomTrustStore, here the CA loaded above, so chain.Build returns true only
                    // if the server certificate chains to it.
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(caCert);
                    return chain.Build(cert);
                }

                // Without a certificate or chain there is nothing to rebuild, so the connection is
                // refused.
                return false;
            };
        }

        return handler;
    }
}
