namespace ValraVan.Api.Controllers;

/// <summary>Body of the OAuth authorize call: which provider, for which plugin, with which scopes.</summary>
public sealed record StartOAuthRequest(string Provider, string PluginName, IReadOnlyList<string>? Scopes = null);
