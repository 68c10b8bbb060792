namespace ValraVan.Plugin.GitHub.Handlers;

public interface IGitHubClientFactory
{
    /// <summary>
    /// Returns a client tied to the given scope along with its base URL.
    /// </summary>
    Task<(HttpClient Http, string BaseUrl)> CreateAsync(Abstractions.ScopeContext context, CancellationToken ct);
}
