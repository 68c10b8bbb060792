using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Entities.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Lifecycle;

/// <summary>
/// The lifecycle webhook client the event pipeline
/// and the test/resend endpoint use. The webhook target is an admin-editable
/// arbitrary URL, so requests go through the SSRF-guarded "lifecycle-webhook"
/// named HttpClient; the URL is vetted to be an absolute http(s) URL first.
/// </summary>
public sealed class SsrfGuardedWebhookSender : ValraVan.Entities.Abstractions.IWebhookSender
{
    public const string HttpClientName = "lifecycle-webhook";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SsrfGuardedWebhookSender> _logger;

    public SsrfGuardedWebhookSender(IHttpClientFactory httpClientFactory, ILogger<SsrfGuardedWebhookSender> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<WebhookResult> SendAsync(
        string url, string method, string? bodyJson, string? idempotencyKey = null, CancellationToken ct = default)
    {
        // Only absolute http/https URLs pass; relative, file: or other schemes fail without any
        // request being sent. Blocking private targets is left to the named client.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return new WebhookResult(false, null, "webhook url must be an absolute http(s) url");
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);   // SSRF-guarded
        // The method string is used as given; new HttpMethod throws for an empty or invalid token
        // before the try block.
        using var request = new HttpRequestMessage(new HttpMethod(method), uri);
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            // header VALUES must be visible ASCII only (no \r\n / injection)
            var safe = new string(idempotencyKey!.Where(c => c >= 0x21 && c <= 0x7E).ToArray());
            if (safe.Length > 0)
                request.Headers.TryAddWithoutValidation("Idempotency-Key", safe);
        }
        // A null body sends no content at all, as opposed to an empty JSON payload.
        if (bodyJson != null)
            request.Content = new StringContent(bodyJson, Encoding.UTF8, new MediaTypeHeaderValue("application/json"));

        try
        {
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var code = (int)response.StatusCode;
            return response.IsSuccessStatusCode
                ? new WebhookResult(true, code, null)
                : new WebhookResult(false, code, $"HTTP {code}");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)   // SSRF deny / DNS / TCP / timeout
        {
            _logger.LogWarning(ex, "Lifecycle webhook {Method} {Url} failed", method, uri);
            // Every other failure becomes a result with no status code, so callers can tell
            // transport or guard failures apart from HTTP errors.
            return new WebhookResult(false, null, ex.Message);
        }
    }
}
