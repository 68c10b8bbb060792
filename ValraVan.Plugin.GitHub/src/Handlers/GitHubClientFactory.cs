/*
 * Builds an authenticated HttpClient for one scope's GitHub calls and returns it together with the
 * default owner. It resolves the scope's GitHub credentials, then reads the owner and the API base
 * URL from plugin configuration, using the option values as fallbacks. It then sets the auth,
 * user-agent, accept and API-version headers and the timeout on a named client.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.SDK;
using Microsoft.Extensions.Options;

namespace ValraVan.Plugin.GitHub.Handlers;

public sealed class GitHubClientFactory : IGitHubClientFactory
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly IPluginConfigurationService _configService;
    private readonly GitHubPluginOptions _options;

    public GitHubClientFactory(
        IHttpClientFactory httpClientFactory,
        IUserCredentialResolver credentialResolver,
        IPluginConfigurationService configService,
        IOptions<GitHubPluginOptions> options)
    {
        _httpClientFactory = httpClientFactory;
        _credentialResolver = credentialResolver;
        _configService = configService;
        _options = options.Value;
    }

    public async Task<(HttpClient Client, string DefaultOwner)> CreateAsync(
        Abstractions.ScopeContext context,
        CancellationToken ct)
    {
        GitHubCredentials? credentials =
            await _credentialResolver.GetAsync<GitHubCredentials>(context, "github", ct);

        // Missing or invalid credentials stop here with a PluginException carrying the
        // CREDENTIALS_NOT_CONFIGURED code, so no client is built.
        if (credentials == null || !credentials.IsValid())
            throw new PluginException("No GitHub PAT configured. Save it under Settings → 'Just me'.",
                "CREDENTIALS_NOT_CONFIGURED");

        string? owner = await _configService.GetAsync("github", "Plugins:GitHub:DefaultOwner", context);
        // A configured value wins; otherwise the option value is used, and if that is null too the
        // owner is an empty string.
        owner ??= _options.DefaultOwner ?? string.Empty;

        string? baseUrl = await _configService.GetAsync("github", "Plugins:GitHub:ApiBaseUrl", context);
        baseUrl ??= _options.ApiBaseUrl;

        // The client name embeds the user id, so each user gets their own named client.
        HttpClient http = _httpClientFactory.CreateClient($"github-{context.UserId}");
        http.BaseAddress = new Uri(baseUrl);
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", credentials.PersonalAccessToken);
        http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("ValraVan", "2.0"));
        http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        http.DefaultRequestHeaders.Add("X-GitHub-Api-Version", "2022-11-28");
        http.Timeout = _options.Timeout;

        return (http, owner);
    }
}
