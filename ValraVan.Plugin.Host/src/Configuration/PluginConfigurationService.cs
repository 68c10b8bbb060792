/*
 * Stores per-plugin string settings in an optional IConfigurationStore at three layers: system,
 * tenant and user, where tenant and user keys add a "tenant:{id}:" or "user:{id}:" segment before
 * the config key. GetAsync returns the most specific value it finds, checking user, then tenant,
 * then system. GetAllAsync merges the three layers into one map. SetAsync and DeleteAsync act on a
 * single layer chosen by ResolveKey. When no store was supplied, reads give null or an empty map
 * and writes do nothing.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Configuration.Abstractions;

namespace ValraVan.Plugin.Host.Configuration;

/// <summary>
/// Persistence-backed plugin configuration. Stores and retrieves per-plugin
/// config using the platform IConfigurationStore under the naming convention:
/// plugin:config:{pluginName}:{scope}:{key}
/// </summary>
public sealed class PluginConfigurationService : IPluginConfigurationService
{
	private readonly IConfigurationStore? _store;

	public PluginConfigurationService(IConfigurationStore? store = null)
	{
		_store = store;
	}

	public async Task<string?> GetAsync(string pluginKey, string configKey, ScopeContext? scope = null)
	{
		// With no store configured every lookup reports "not set" rather than throwing.
		if (_store is null) return null;

		if (scope?.UserId is not null)
		{
			// The user layer is entered when UserId is set, but the key segment is built from
			// StorageUserKey.
			var userKey = BuildKey(pluginKey, configKey, "user", SafeScopeId(scope.StorageUserKey));
			var userValue = await _store.GetAsync<string>(userKey);
			if (userValue is not null) return userValue;
		}

		if (scope?.TenantId is not null)
		{
			var tenantKey = BuildKey(pluginKey, configKey, "tenant", SafeScopeId(scope.TenantId));
			var tenantValue = await _store.GetAsync<string>(tenantKey);
			if (tenantValue is not null) return tenantValue;
		}

		// Reached only when neither scoped layer holds a value; a null here means the key is unset
		// at every layer.
		return await _store.GetAsync<string>(BuildKey(pluginKey, configKey));
	}

	public Task SetAsync(string pluginKey, string configKey, string value, ScopeContext? scope = null)
	{
		if (_store is null) return Task.CompletedTask;

		// Only the most specific layer present in the scope is written. A scope carrying both a
		// user and a tenant writes the user key, so the tenant value stays unchanged.
		var key = ResolveKey(pluginKey, configKey, scope);
		return _store.SetAsync(key, value);
	}

	public async Task<Dictionary<string, string>> GetAllAsync(string pluginKey, ScopeContext? scope = null)
	{
		if (_store is null) return new Dictionary<string, string>();

		var result = new Dictionary<string, string>();
		var systemPrefix = $"plugin:config:{pluginKey}:";
		var systemKeys = await _store.ListKeysAsync(systemPrefix);

		foreach (var key in systemKeys)
		{
			// The suffix is the config key relative to the plugin. For key
			// "plugin:config:p:colour" and prefix "plugin:config:p:" it is "colour".
			var suffix = key[systemPrefix.Length..];
			// Skip scoped entries — those are returned below under their own scope
			if (suffix.StartsWith("tenant:", StringComparison.Ordinal) ||
				suffix.StartsWith("user:", StringComparison.Ordinal))
				continue;
			var value = await _store.GetAsync<string>(key);
			if (value is not null) result[suffix] = value;
		}

		// Layers are applied system, then tenant, then user, so later writes to the same config
		// key overwrite earlier ones. If system has theme=light and tenant has theme=dark, the
		// result holds theme=dark unless a user value replaces it.
		if (scope?.TenantId is not null)
		{
			var tenantPrefix = $"plugin:config:{pluginKey}:tenant:{SafeScopeId(scope.TenantId)}:";
			var tenantKeys = await _store.ListKeysAsync(tenantPrefix);
			foreach (var key in tenantKeys)
			{
				var configKey = key[tenantPrefix.Length..];
				var value = await _store.GetAsync<string>(key);
				if (value is not null) result[configKey] = value;
			}
		}

		if (scope?.UserId is not null)
		{
			var userPrefix = $"plugin:config:{pluginKey}:user:{SafeScopeId(scope.StorageUserKey)}:";
			var userKeys = await _store.ListKeysAsync(userPrefix);
			foreach (var key in userKeys)
			{
				var configKey = key[userPrefix.Length..];
				var value = await _store.GetAsync<string>(key);
				if (value is not null) result[configKey] = value;
			}
		}

		return result;
	}

	public Task DeleteAsync(string pluginKey, string configKey, ScopeContext? scope = null)
	{
		if (_store is null) return Task.CompletedTask;
		// Deletes only the layer ResolveKey picks, so a later GetAsync may still fall back to a
		// tenant or system value.
		var key = ResolveKey(pluginKey, configKey, scope);
		return _store.DeleteAsync(key);
	}

	private static string ResolveKey(string pluginKey, string configKey, ScopeContext? scope)
	{
		if (scope?.UserId is not null)
			return BuildKey(pluginKey, configKey, "user", SafeScopeId(scope.StorageUserKey));
		if (scope?.TenantId is not null)
			return BuildKey(pluginKey, configKey, "tenant", SafeScopeId(scope.TenantId));
		return BuildKey(pluginKey, configKey);
	}

	/// <summary>
	/// Both scopeType and scopeId are needed for a scoped key. If either is null, the system key is
	/// built.
	/// </summary>
	private static string BuildKey(string pluginKey, string configKey, string? scopeType = null, string? scopeId = null)
	{
		if (scopeType is not null && scopeId is not null)
			return $"plugin:config:{pluginKey}:{scopeType}:{scopeId}:{configKey}";
		return $"plugin:config:{pluginKey}:{configKey}";
	}

	// Keep scope IDs key-safe: anything outside the safe pattern is hex-encoded.
	private static string SafeScopeId(string scopeId)
	{
		// Ids that start with a letter or digit and contain only letters, digits, '.', '_' or
		// '-' are kept as is; others become lower-case hex of their UTF-8 bytes, e.g. "a b"
		// becomes "612062".
		if (s_safeKey.IsMatch(scopeId)) return scopeId;
		return Convert.ToHexString(Encoding.UTF8.GetBytes(scopeId)).ToLowerInvariant();
	}

	/// <summary>
	/// \z anchors the true end of the string, so an id ending in a newline fails the match and gets
	/// hex-encoded.
	/// </summary>
	private static readonly Regex s_safeKey = new("^[a-zA-Z0-9][a-zA-Z0-9._-]*\\z", RegexOptions.Compiled);
}
