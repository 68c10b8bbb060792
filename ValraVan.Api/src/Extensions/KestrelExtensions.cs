/*
 * Sets up Kestrel's HTTP and HTTPS listeners from the "Https" configuration section, with HTTP on
 * 5263 and HTTPS on 7053 unless configured otherwise. A loopback bind gets only a localhost HTTP
 * listener. Any other bind listens for HTTP on all interfaces, then adds HTTPS unless it is
 * disabled, using the configured certificate file when it exists and Kestrel's default development
 * certificate otherwise.
 */
using ValraVan.Hosting;

namespace ValraVan.Api.Extensions;

public static class KestrelExtensions
{
    public static void ConfigureKestrelHttps(this WebApplicationBuilder builder)
    {
        builder.WebHost.ConfigureKestrel((context, options) =>
        {
            var httpsSection = context.Configuration.GetSection("Https");
            var certPath = httpsSection["CertificatePath"];
            var certPassword = httpsSection["CertificatePassword"];
            var enableHttps = httpsSection.GetValue("EnableHttps", true);
            var httpsPort = httpsSection.GetValue("HttpsPort", 7053);
            var httpPort = httpsSection.GetValue("HttpPort", 5263);

            var bind = SecurityPosture.BindFor(context.Configuration);
            // Only the exact value "loopback" counts; any other value binds on all interfaces.
            var loopback = bind == "loopback";

            if (loopback)
            {
                options.ListenLocalhost(httpPort);
                Serilog.Log.Information("HTTP configured on port {Port} (loopback only)", httpPort);
            }
            else
            {
                options.ListenAnyIP(httpPort);
                Serilog.Log.Information("HTTP configured on port {Port}", httpPort);
            }

            // Loopback mode never opens an HTTPS port, even when EnableHttps is true.
            if (loopback) return;

            if (!enableHttps)
            {
                Serilog.Log.Information("HTTPS disabled (EnableHttps=false) — expecting TLS termination by reverse proxy");
                return;
            }

            if (!string.IsNullOrEmpty(certPath))
            {
                // Relative paths resolve against the process working directory, so "certs/api.pfx"
                // run from /app becomes /app/certs/api.pfx.
                var fullCertPath = Path.IsPathRooted(certPath)
                    ? certPath
                    : Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), certPath));

                if (File.Exists(fullCertPath))
                {
                    Serilog.Log.Information("Loading HTTPS certificate from: {CertPath}", fullCertPath);

                    options.ListenAnyIP(httpsPort, listenOptions =>
                    {
                        listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http1AndHttp2;

                        // An empty password is treated the same as no password.
                        if (!string.IsNullOrEmpty(certPassword))
                        {
                            listenOptions.UseHttps(fullCertPath, certPassword);
                        }
                        else
                        {
                            listenOptions.UseHttps(fullCertPath);
                        }

                        Serilog.Log.Information("HTTPS configured on port {Port}", httpsPort);
                    });
                    // Returning here skips the development-certificate fallback below.
                    return;
                }
                else
                {
                    Serilog.Log.Warning("Certificate not found at: {CertPath}", fullCertPath);
                }
            }

            // Reached when no certificate path is set or the file is missing.
            Serilog.Log.Information("Using development certificate for HTTPS on port {Port}", httpsPort);
            options.ListenAnyIP(httpsPort, listenOptions =>
            {
                listenOptions.UseHttps();
            });
        });
    }
}
