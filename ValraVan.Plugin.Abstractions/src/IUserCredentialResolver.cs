/*
 * Typed credential storage keyed by scope context and plugin name, with existence checks, a list
 * of configured plugins, and cache invalidation either for one plugin or for a whole context.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Abstractions;

public interface IUserCredentialResolver
{
    /// <summary>
    /// The new() constraint allows a T to be created without arguments, and the return type is not
    /// nullable.
    /// </summary>
    Task<T> GetAsync<T>(ScopeContext context, string pluginName, CancellationToken cancellationToken = default) where T : class, new();
    Task SetAsync<T>(ScopeContext context, string pluginName, T credentials, CancellationToken cancellationToken = default) where T : class;
    Task DeleteAsync(ScopeContext context, string pluginName, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(ScopeContext context, string pluginName, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(ScopeContext context, CancellationToken cancellationToken = default);
    /// <summary>
    /// Invalidation is synchronous, unlike the storage calls, and takes no cancellation token.
    /// </summary>
    void InvalidateCache(ScopeContext context, string pluginName);
    void InvalidateUserCache(ScopeContext context);
}
