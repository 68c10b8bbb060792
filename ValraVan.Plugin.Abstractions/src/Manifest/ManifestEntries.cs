using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>Expected hash of the entrypoint, e.g. sha256 + 64 hex digits.</summary>
public sealed record ManifestHash
{
    public string Algorithm { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}

/// <summary>A configuration key the plugin reads; an omitted type means "string".</summary>
public sealed record RequiredConfigEntry
{
    public string Key { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string? Type { get; init; }
    public string? Default { get; init; }
    public bool Required { get; init; }
}

/// <summary>A secret the user supplies for the plugin (token, password, ...).</summary>
public sealed record CredentialFieldEntry
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Type { get; init; }
    public bool Required { get; init; }
}

/// <summary>An operation category with its default consent ("allow", "prompt", "otp", "block").</summary>
public sealed record OperationCategoryDef
{
    public string Key { get; init; } = string.Empty;
    public string? Consent { get; init; }
    public string? Description { get; init; }

    /// <summary>JSON schema of the operation's parameters.</summary>
    public JsonElement? InputSchema { get; init; }
}

/// <summary>A page the plugin declares; <see cref="Placement"/> "connections" lists it as a connection panel.</summary>
public sealed record ManifestPageEntry
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Icon { get; init; }
    public List<string>? Scopes { get; init; }
    public string? Placement { get; init; }
}

/// <summary>How the plugin's inbound webhooks are signed ("hmac-sha256", "api-key", ...).</summary>
public sealed record ManifestWebhookEntry
{
    public string? SignatureScheme { get; init; }
    public string? SignatureHeader { get; init; }
    public string? DeliveryIdHeader { get; init; }
}
