/*
 * Registers the TEI server as a driver plugin that offers no operations. Every ExecuteAsync call
 * returns a NOT_SUPPORTED failure, so its only live behaviour is a health probe. The probe uses
 * the same "tei" HTTP client as the embedding service. It reads the endpoint from options only to
 * name it in the failure log.
 */
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.TEI;

/// <summary>
/// Driver plugin for the TEI embedding server. Embeddings go through
/// <see cref="TEIEmbeddingService"/>; this plugin only reports the server's health.
/// </summary>
public class TEIPlugin : IPlugin
{
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(5);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<TEIOptions> _optionsMonitor;
    private readonly ILogger<TEIPlugin> _logger;

    /// <summary>
    /// Empty, so no operations are advertised.
    /// </summary>
    public IReadOnlyList<PluginOperation> SupportedOperations { get; } = [];

    public TEIPlugin(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<TEIOptions> options,
        ILogger<TEIPlugin> logger)
    {
        // Null dependencies fail at construction rather than at the first health check.
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _optionsMonitor = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "valravan-tei";
    public string Description => "Text-embeddings-inference (TEI) embedding adapter (driver plugin)";
    public string Version => "1.0.0";
    public PluginType Type => PluginType.BuiltIn;
    public Scope DefaultScope => Scope.Global;

    public Task<PluginResult> ExecuteAsync(PluginRequest request, CancellationToken cancellationToken = default)
    {
        // Fails without throwing. It echoes the requested operation and reports zero elapsed time.
        return Task.FromResult(PluginResult.Fail(
            "TEI is a driver plugin; use IEmbeddingService directly instead of plugin operations",
            "NOT_SUPPORTED",
            Name,
            request.Operation,
            TimeSpan.Zero));
    }

    /// <summary>GET /health on the "tei" client, whose base address is the configured endpoint.</summary>
    public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        // Any failure, including the 5-second limit firing, is logged and read as unhealthy. Only
        // a cancellation requested through the caller's own token is rethrown.
        try
        {
            // Linked so that either the 5-second limit or the caller's token cancels the request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(HealthCheckTimeout);
            var client = _httpClientFactory.CreateClient("tei");
            using var response = await client.GetAsync("/health", cts.Token);
            // Any non-2xx status counts as unhealthy without throwing.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Logged only at debug level; the caller sees the outcome as false.
            _logger.LogDebug(ex, "TEI health check failed for {Endpoint}", _optionsMonitor.CurrentValue.Endpoint);
            return false;
        }
    }
}
