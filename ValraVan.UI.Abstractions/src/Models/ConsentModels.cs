namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// A consent rule entry as returned by the consent API.
/// </summary>
public sealed record UiConsentRule(
    string PluginName,
    string Capability,
    string OperationDisplay,
    UiConsentLevel Level,
    UiConsentRuleSource Source,
    DateTime? ExpiresAt);

/// <summary>
/// Request payload for overriding a plugin capability consent level.
/// </summary>
public sealed record UiAddConsentRuleRequest(
    string PluginName,
    string Operation,
    UiConsentLevel Level,
    DateTime? ExpiresAt);
