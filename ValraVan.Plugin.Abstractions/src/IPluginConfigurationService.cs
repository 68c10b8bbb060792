/*
 * String key-value settings stored per plugin key; each call takes an optional scope context that
 * defaults to null, and reads return either one value or all pairs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Abstractions;

public interface IPluginConfigurationService
{
    /// <summary>
    /// The result is nullable, so a key with no stored value can come back as null.
    /// </summary>
    Task<string?> GetAsync(string pluginKey, string configKey, ScopeContext? scope = null);
    Task SetAsync(string pluginKey, string configKey, string value, ScopeContext? scope = null);
    Task<Dictionary<string, string>> GetAllAsync(string pluginKey, ScopeContext? scope = null);
    Task DeleteAsync(string pluginKey, string configKey, ScopeContext? scope = null);
}
