/*
 * Exposes the Whisper driver as a plugin that offers no operations. ExecuteAsync always returns a
 * NOT_SUPPORTED failure, so only the health check does network work. The health check reads the
 * current options and sends a HEAD request to the configured base address, with a bearer token if
 * one is set. It reports reachability within a five-second bound that is linked to the caller's
 * token.
 */
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;

namespace ValraVan.Plugin.Whisper;

public class WhisperPlugin : IPlugin
{
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(5);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<WhisperOptions> _optionsMonitor;
    private readonly ILogger<WhisperPlugin> _logger;

    /// <summary>
    /// This is read on every access, so option reloads take effect without rebuilding the plugin.
    /// </summary>
    private WhisperOptions Options => _optionsMonitor.CurrentValue;

    public IReadOnlyList<PluginOperation> SupportedOperations { get; } = [];

    public WhisperPlugin(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<WhisperOptions> options,
        ILogger<WhisperPlugin> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _optionsMonitor = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }


    public string Name => "valravan-whisper";
    public string Description => "Whisper audio transcription adapter (driver plugin)";
    public string Version => "1.0.0";
    public PluginType Type => PluginType.Service;
    public Scope DefaultScope => Scope.Global;

    public Task<PluginResult> ExecuteAsync(PluginRequest request, CancellationToken cancellationToken = default)
    {
        // Whisper is a driver plugin. All actual calls go through
        // IAudioTranscriber. This plugin entrypoint only exists for lifecycle/metadata.
        return Task.FromResult(PluginResult.Fail(
            "Whisper is a driver plugin; use IAudioTranscriber directly instead of plugin operations",
            "NOT_SUPPORTED",
            Name,
            request.Operation,
            TimeSpan.Zero));
    }

    public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The send is cancelled by whichever comes first, caller cancellation or the
            // five-second limit. The timeout raises OperationCanceledException while the caller's
            // token is still uncancelled, so the catch filter below turns it into false.
            cts.CancelAfter(HealthCheckTimeout);

            var endpoint = Options.Endpoint?.TrimEnd('/');
            // An unset endpoint, or one made only of slashes, reports unhealthy instead of
            // throwing.
            if (string.IsNullOrEmpty(endpoint))
                return false;

            // A HEAD against the base path is enough to know it's reachable.
            var http = _httpClientFactory.CreateClient("whisper");
            if (!string.IsNullOrEmpty(Options.ApiKey))
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Options.ApiKey);

            using var req = new HttpRequestMessage(HttpMethod.Head, endpoint + "/");
            using var resp = await http.SendAsync(req, cts.Token);

            // Any HTTP response below 500 means the endpoint is up. The transcription
            // service handles path/auth specifics at runtime.
            return (int)resp.StatusCode < 500;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // This runs for every failure except a cancellation the caller asked for, which
            // propagates to the caller instead.
            _logger.LogDebug(ex, "Whisper health check failed for {Endpoint}", Options.Endpoint);
            return false;
        }
    }
}
