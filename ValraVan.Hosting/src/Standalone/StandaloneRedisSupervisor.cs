using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Hosting.Standalone;

/// <summary>
/// The standalone host's view of its managed cache server: the <c>Standalone:Redis</c> options and the
/// endpoint named by <c>ConnectionStrings:Redis</c>.
/// </summary>
public sealed class StandaloneRedisSupervisor
{
    public const string DefaultHost = "127.0.0.1";
    public const int DefaultPort = 6379;

    private readonly ILogger<StandaloneRedisSupervisor> _logger;

    public StandaloneRedisSupervisor(IConfiguration configuration, ILogger<StandaloneRedisSupervisor> logger)
    {
        _logger = logger;
        Options = new StandaloneRedisOptions();
        configuration.GetSection("Standalone:Redis").Bind(Options);
        (Host, Port) = ParseEndpoint(configuration.GetConnectionString("Redis"));
        _logger.LogDebug("Standalone Redis: managed={Managed}, endpoint {Host}:{Port}", Options.Managed, Host, Port);
    }

    public bool Enabled => Options.Managed;

    public StandaloneRedisOptions Options { get; }

    public string Host { get; }

    public int Port { get; }

    /// <summary>
    /// The host and port of the first endpoint segment (one without '=') of a cache connection string,
    /// e.g. "h:6380,password=x" gives ("h", 6380); a missing endpoint or port falls back to 127.0.0.1:6379.
    /// </summary>
    public static (string Host, int Port) ParseEndpoint(string? connectionString)
    {
        var endpoint = (connectionString ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(part => !part.Contains('=', StringComparison.Ordinal));
        if (string.IsNullOrEmpty(endpoint)) return (DefaultHost, DefaultPort);

        // A bracketed IPv6 address keeps its brackets so host + ":" + port stays a valid endpoint.
        var colon = endpoint.StartsWith('[')
            ? endpoint.IndexOf("]:", StringComparison.Ordinal) + 1
            : endpoint.LastIndexOf(':');
        if (colon <= 0) return (endpoint, DefaultPort);

        var host = endpoint[..colon];
        return int.TryParse(endpoint[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            ? (host, port)
            : (host, DefaultPort);
    }
}
