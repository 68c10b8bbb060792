/*
 * Sends HTTP GET requests to a Loki server for log range queries and label lists and returns the
 * raw response body, or null. The base URL is read once in the constructor through
 * ObservabilityUrlPolicy, which PrometheusQueryService also uses. An empty URL makes every call
 * return null at once. A non-success status, a timeout, cancellation or any other exception also
 * reaches callers as null, and exceptions are logged as warnings.
 */
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Observability;

public sealed class LokiLogService : ValraVan.Application.Abstractions.Services.ILogQueryService
{
    private System.Net.Http.IHttpClientFactory _httpClientFactory;
    private Microsoft.Extensions.Logging.ILogger<LokiLogService> _logger;
    private readonly string _lokiUrl;

    public LokiLogService(IHttpClientFactory httpClientFactory, Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger<LokiLogService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _lokiUrl = ObservabilityUrlPolicy.GetConfiguredUrl(configuration, "Observability:LokiUrl");
    }

    /// <summary>
    /// start and rangeEnd are put into the URL as given, and a null for either one picks only that
    /// bound's default. A null query makes EscapeDataString throw inside the try, so the catch
    /// returns null.
    /// </summary>
    public async Task<string> QueryAsync(string query, int limit, string start, string rangeEnd, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_lokiUrl))
            return null;

        try
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = System.TimeSpan.FromSeconds(10);

            // Loki uses epoch nanoseconds for start/end. Defaults to the last hour unless the
            // caller supplies bounds.
            var end = rangeEnd ?? ((System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) * 1_000_000L).ToString(CultureInfo.InvariantCulture);
            // Milliseconds times 1,000,000 gives nanoseconds, so 1,500 ms becomes 1,500,000,000.
            var begin = start ?? ((System.DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeMilliseconds()) * 1_000_000L).ToString(CultureInfo.InvariantCulture);
            var url = $"{_lokiUrl}/loki/api/v1/query_range?query={System.Uri.EscapeDataString(query)}&limit={limit}&start={begin}&end={end}";

            var response = await client.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch logs from Loki");
            return null;
        }
    }

    public async Task<string> GetLabelsJsonAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_lokiUrl))
            return null;

        try
        {
            var client = _httpClientFactory.CreateClient();
            var response = await client.GetAsync(_lokiUrl + "/loki/api/v1/labels", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch Loki labels");
            return null;
        }
    }
}

internal static class ObservabilityUrlPolicy
{
    /// <summary>
    /// Returns the value only when it parses as an absolute http or https URI. Blank values, values
    /// containing "${", values starting with "$nhv:" and anything that does not parse all give an
    /// empty string, which callers treat as not configured.
    /// </summary>
    public static string GetConfiguredUrl(Microsoft.Extensions.Configuration.IConfiguration configuration, string key)
    {
        var value = configuration[key];
        if (string.IsNullOrWhiteSpace(value) ||
            value.Contains("${", System.StringComparison.Ordinal) ||
            value.StartsWith("$nhv:", System.StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return System.Uri.TryCreate(value, System.UriKind.Absolute, out var uri) &&
               (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps)
            ? value
            : string.Empty;
    }
}
