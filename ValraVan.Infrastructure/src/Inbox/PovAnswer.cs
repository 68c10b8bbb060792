/*
 * Holds three strings that System.Text.Json maps to and from snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Each JsonPropertyName sets the exact JSON key and overrides any naming policy.
/// </summary>
internal sealed record PovAnswer(
    [property: JsonPropertyName("assessment")] string Assessment,
    [property: JsonPropertyName("suggested_action")] string SuggestedAction,
    [property: JsonPropertyName("urgency")] string Urgency);
