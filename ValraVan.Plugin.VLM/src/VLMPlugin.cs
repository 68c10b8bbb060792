/*
 * Presents the VLM backend as a plugin that performs no operations of its own: its operation list
 * is empty, and ExecuteAsync always returns a NOT_SUPPORTED failure result. Its one working member
 * is the health check. Each check builds a named HTTP client from the current options and adds a
 * bearer header when a key is set. A successful status from GET /v1/models counts as healthy.
 * Options are read through a monitor, so endpoint or key changes apply on the next check.
 */
using System.Collections.Generic;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.VLM;

public class VLMPlugin : IPlugin
{
    /// <summary>
    /// Caps every health check at five seconds, however long the caller's token would allow.
    /// </summary>
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(5);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<VLMOptions> _optionsMonitor;
    private readonly ILogger<VLMPlugin> _logger;

    public IReadOnlyList<PluginOperation> SupportedOperations { get; } = [];

    public VLMPlugin(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<VLMOptions> options,
        ILogger<VLMPlugin> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _optionsMonitor = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private VLMOptions Options => _optionsMonitor.CurrentValue;

    public string Name => "valravan-vlm";
    public string Description => "Ollama-compatible Vision Language Model adapter (driver plugin)";
    public string Version => "1.0.0";
    public PluginType Type => PluginType.BuiltIn;
    public Scope DefaultScope => Scope.Project;

    public Task<PluginResult> ExecuteAsync(PluginRequest request, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(PluginResult.Fail(
            "VLM is a driver plugin; use IVisionModel directly instead of plugin operations",
            "NOT_SUPPORTED",
            Name,
            request.Operation,
            TimeSpan.Zero));
    }

    public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Linking keeps the caller's cancellation while CancelAfter adds the five-second cap,
            // and disposal releases the timer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(HealthCheckTimeout);
            var client = _httpClientFactory.CreateClient("vlm");
            // An empty or relative Endpoint, which includes the empty default, makes new Uri throw
            // here. The catch below turns that into an unhealthy result.
            client.BaseAddress = new Uri(Options.Endpoint);
            if (!string.IsNullOrEmpty(Options.ApiKey))
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Options.ApiKey);

            using var response = await client.GetAsync("/v1/models", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation escape only when the caller's own token fired. Timeouts
            // from the five-second cap, network errors and bad endpoints all end here and yield
            // false.
            _logger.LogDebug(ex, "VLM health check failed for {Endpoint}", Options.Endpoint);
            return false;
        }
    }
}
