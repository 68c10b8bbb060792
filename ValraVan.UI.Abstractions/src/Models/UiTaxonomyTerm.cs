namespace ValraVan.UI.Abstractions.Models;

/// <summary>One plugin's term for a canonical taxonomy name.</summary>
public sealed record UiTaxonomyTerm(string CanonicalName, string PluginKey, string PluginTerm);
