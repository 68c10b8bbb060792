/*
 * Describes one inbox action, with optional string parameters, a confirmation flag and a tone.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record UiInboxAction(
    string Operation,
    string Label,
    IReadOnlyDictionary<string, string>? Parameters = null,
    bool Confirm = false,
    string? Tone = null);
