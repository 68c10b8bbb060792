namespace ValraVan.Plugin.GitHub.Handlers;

public interface IGitHubClientFactory
{
    /// <summary>
    /// Returns a client tied to the given scope along with the configured default owner.
    /// </summary>
    Task<(HttpClient Client, string DefaultOwner)> CreateAsync(Abstractions.ScopeContext context, CancellationToken ct);
}
