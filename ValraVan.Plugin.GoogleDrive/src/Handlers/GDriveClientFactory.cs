/*
 * Builds an authenticated Drive HttpClient for a scope context, resolving the user's stored
 * credentials asynchronously rather than reading them from a plugin request; the command handlers
 * call CreateAsync once per command.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;

namespace ValraVan.Plugin.GoogleDrive.Handlers;

public sealed class GDriveClientFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly GoogleDrivePluginOptions _options;
    private readonly ILogger<GDriveClientFactory> _logger;

    public GDriveClientFactory(IHttpClientFactory httpClientFactory, IUserCredentialResolver credentialResolver, IOptions<GoogleDrivePluginOptions> options, ILogger<GDriveClientFactory> logger)
    {
        _httpClientFactory = httpClientFactory; _credentialResolver = credentialResolver;
        _options = options.Value; _logger = logger;
    }

    /// <summary>
    /// Credentials are looked up under the "gdrive" key. A record that passes IsValid with only a
    /// refresh token still throws here, because every call needs the access token as a Bearer
    /// header.
    /// </summary>
    public async Task<HttpClient> CreateAsync(ScopeContext context, CancellationToken ct)
    {
        var credentials = await _credentialResolver.GetAsync<GoogleDriveCredentials>(context, "gdrive", ct);
        if (credentials == null || !credentials.IsValid())
            throw new PluginException("No Google Drive credentials. Use plugin_credentials to configure OAuth tokens.", "CREDENTIALS_NOT_CONFIGURED");
        if (string.IsNullOrWhiteSpace(credentials.AccessToken))
        {
            _logger.LogWarning("No Google Drive access token for user {UserId}. Token refresh not yet implemented.", context.UserId);
            throw new PluginException("No Google Drive access token. Token refresh not yet implemented.", "CREDENTIALS_NOT_CONFIGURED");
        }

        // The client is named per user id and gets the configured base address and timeout, so the
        // handlers' relative Drive URLs resolve against ApiBaseUrl.
        var client = _httpClientFactory.CreateClient($"gdrive-{context.UserId}");
        client.BaseAddress = new Uri(_options.ApiBaseUrl);
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        client.Timeout = _options.Timeout;
        return client;
    }
}
