using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// First-class, read-only context bundle handed to <see cref="IConsentEngine.EvaluateConsentAsync"/>
/// and <see cref="IConsentEngine.RequireConsentAsync"/>. Replaces the legacy 6-positional-parameter
/// consent API. Constructing a context does not validate the consent token itself — a recognized
/// but invalid token simply fails to authorize, and evaluation falls through to grant/deny rules.
/// </summary>
public record ConsentContext
{
    /// <summary>Name of the plugin requesting consent, e.g. <c>"ValraVan.Plugin.Debug"</c>.</summary>
    public required string PluginName { get; init; }

    /// <summary>
    /// The capability name, e.g. <c>"resolve-reference"</c>. Use of the public constant
    /// <c>CapabilityNames</c> is recommended to prevent mistyping.
    /// </summary>
    public required string Capability { get; init; }

    /// <summary>
    /// The enumerated operation category, e.g. <see cref="PluginOperation.LoadContent"/>.
    /// Pass <see cref="PluginOperation.None"/> if none applies.
    /// </summary>
    public required PluginOperation Operation { get; init; }

    /// <summary>
    /// Free-form operation string, e.g. <c>"load-ifc"</c>. Optional. Matched case-insensitively as
    /// a string equality, or as a prefixed category match (e.g. <c>"unpack-*"</c>) when the rule's
    /// <c>OperationString</c> ends with <c>*</c>.
    /// </summary>
    public string? OperationString { get; init; }

    /// <summary>
    /// The declared trust level of the plugin as advertised in its manifest. Used as the
    /// default-tier input when no rule matches: <see cref="TrustLevel.Internal"/> grants automatically,
    /// <see cref="TrustLevel.External"/> denies.
    /// </summary>
    public required TrustLevel PluginTrustLevel { get; init; }

    /// <summary>
    /// The already-resolved effective rule list for this plugin, as supplied by
    /// <c>ManifestTrustVerifier.ResolveConsentRules</c>. Shape is
    /// <c>IReadOnlyList&lt;ConsentRule&gt;</c> — no richer query API. May be empty.
    /// </summary>
    public required IReadOnlyList<ConsentRule> EffectiveRules { get; init; }

    /// <summary>
    /// Optional consent token (typically an HMAC over plugin name + capability + operation) that
    /// can pre-authorize a call without hitting a rule. Implementation of HMAC signing is a
    /// separate concern; this is just the carrier. Null means absent.
    /// </summary>
    public string? ConsentToken { get; init; }

    /// <summary>Optional caller correlation id, surfaced into the decision for audit logging.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>
    /// Optional caller user id, surfaced into the decision for audit logging. Empty string means
    /// unset, matching the legacy <c>userId = ""</c> default.
    /// </summary>
    public string? UserId { get; init; } = string.Empty;
}
