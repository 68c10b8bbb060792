/*
 * Registers the Tesseract adapter as a plugin that advertises no operations and only reports
 * health. ExecuteAsync always answers with a NOT_SUPPORTED failure. HealthCheckAsync probes the
 * configured endpoint root through the same "tesseract" named client and options as the OCR
 * service.
 */
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.Tesseract;

/// <summary>
/// Driver plugin: ships <see cref="TesseractOcrService"/> (an
/// <see cref="ValraVan.AI.Ocr.IOcrService"/> adapter).
/// <see cref="ExecuteAsync"/> is a stub because this plugin is not
/// meant to service plugin invocations — callers go through
/// <c>IOcrService</c>.
/// </summary>
public class TesseractPlugin : IPlugin
{
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(5);
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<TesseractOptions> _optionsMonitor;
    private readonly ILogger<TesseractPlugin> _logger;

    private TesseractOptions Options => _optionsMonitor.CurrentValue;

    /// <summary>
    /// The list is empty, so the host is offered no operations to route here.
    /// </summary>
    public IReadOnlyList<PluginOperation> SupportedOperations { get; } = [];

    public TesseractPlugin(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<TesseractOptions> options,
        ILogger<TesseractPlugin> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _optionsMonitor = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name => "valravan-tesseract";
    public string Description => "tesseract-server OCR adapter (driver plugin)";
    public string Version => "1.0.0";
    public PluginType Type => PluginType.ApiProvider;
    public Scope DefaultScope => Abstractions.Scope.GridNode;

    public Task<PluginResult> ExecuteAsync(
        PluginRequest request,
        CancellationToken cancellationToken = default)
    {
        // Returns a completed failed result instead of throwing; request must be non-null because
        // its Operation is read.
        return Task.FromResult(PluginResult.Fail(
            "Tesseract is a driver plugin; use IOcrService directly instead of plugin operations",
            "NOT_SUPPORTED",
            Name,
            request.Operation,
            TimeSpan.Zero));
    }

    public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The linked source cancels on either the caller's token or the 5-second limit,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(HealthCheckTimeout);

            var endpoint = Options.Endpoint?.TrimEnd('/');
            // A missing endpoint reports unhealthy without sending any request.
            if (string.IsNullOrEmpty(endpoint)) return false;

            var client = _httpClientFactory.CreateClient("tesseract");
            // The endpoint is trimmed and then given one trailing slash, and any 2xx status counts
            // as healthy.
            using var resp = await client.GetAsync(endpoint + "/", cts.Token);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Every failure, including the 5-second timeout, becomes false; only cancellation by
            // the caller's own token propagates.
            _logger.LogDebug(ex, "Tesseract health check failed for {Endpoint}", Options.Endpoint);
            return false;
        }
    }
}
