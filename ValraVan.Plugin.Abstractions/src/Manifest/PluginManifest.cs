using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// A plugin's <c>plugin.json</c>: identity, entrypoint and hash, trust level and capabilities,
/// and what it declares to the host (config, credentials, operations, pages, webhooks,
/// provided services, taxonomy).
/// </summary>
public sealed record PluginManifest
{
    public string Name { get; init; } = string.Empty;

    /// <summary>Stable registry key; <see cref="Name"/> stands in when absent.</summary>
    public string? Key { get; init; }

    /// <summary>The key the plugin is registered, audited and configured under.</summary>
    [JsonIgnore]
    public string EffectiveKey => string.IsNullOrWhiteSpace(Key) ? Name : Key;

    public string Version { get; init; } = string.Empty;
    public string? Description { get; init; }

    /// <summary>"native" or "scripted".</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>Path of the assembly or script, relative to the plugin directory.</summary>
    public string Entrypoint { get; init; } = string.Empty;

    public ManifestHash Hash { get; init; } = null!;

    [JsonConverter(typeof(JsonStringEnumConverter<TrustLevel>))]
    public TrustLevel TrustLevel { get; init; }

    public List<string> Capabilities { get; init; } = [];

    /// <summary>Base64 publisher signature over the canonical payload.</summary>
    public string? Signature { get; init; }

    public List<RequiredConfigEntry>? RequiredConfig { get; init; }
    public List<CredentialFieldEntry>? CredentialFields { get; init; }

    /// <summary>Operation category names the plugin's operations fall under.</summary>
    public IReadOnlyList<string>? OperationCategories { get; init; }

    /// <summary>Typed category declarations (consent default, description, input schema).</summary>
    public IReadOnlyList<OperationCategoryDef>? OperationCategoryDefs { get; init; }

    /// <summary>Category → example parameters JSON.</summary>
    public Dictionary<string, string>? OperationExamples { get; init; }

    public List<ManifestPageEntry>? Pages { get; init; }
    public List<ManifestWebhookEntry>? Webhooks { get; init; }
    public List<ServiceProvision> Provides { get; init; } = [];

    /// <summary>Canonical term → the plugin's own terms for it.</summary>
    public Dictionary<string, List<string>>? Taxonomy { get; init; }
}
