/*
 * Carries a plugin's details as init-only properties: name, version and type, configuration and
 * credential field lists with their current values, consent level and optional expiry per
 * operation, and taxonomy, capability and redaction lists.
 */
namespace ValraVan.UI.Abstractions.Models
{
    public sealed class UiPluginDetail
    {
        public string Name { get; init; } = "";
        public string Version { get; init; } = "";
        public string Type { get; init; } = "";
        /// <summary>
        /// Unlike the dictionaries, the list properties have no initializer, so they stay null
        /// unless set in the object initializer.
        /// </summary>
        public IReadOnlyList<UiPluginConfigEntry> RequiredConfig { get; init; }
        public Dictionary<string, string> ConfigValues { get; init; } = new();
        public IReadOnlyList<UiPluginCredentialField> CredentialFields { get; init; }
        public Dictionary<string, UiConsentLevel> OperationConsent { get; init; } = new();
        public Dictionary<string, DateTime?> OperationExpiration { get; init; } = new();
        public Dictionary<string, string> CredentialValues { get; init; } = new();
        public IReadOnlyList<UiPluginTaxonomyRow> TaxonomyRows { get; init; }
        public IReadOnlyList<string> Capabilities { get; init; }
        public IReadOnlyList<string> OperationCategories { get; init; }
        public IReadOnlyList<UiPluginRedactionRule> RedactionRules { get; init; }
        public bool HasExistingCredentials { get; init; }
    }
}
