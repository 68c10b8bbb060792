/*
 * Extracts the native terms for one Source from a JSON content document.
 */
using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Inbox;

public interface IInboxClassifier
{
    string Source { get; }
    IReadOnlyList<string> ExtractNativeTerms(JsonDocument contentJson);
}
