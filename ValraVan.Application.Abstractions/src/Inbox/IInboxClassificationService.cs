/*
 * Turns a source name and its parsed JSON content into a list of classification strings.
 */
using System.Text.Json;

namespace ValraVan.Application.Abstractions.Inbox;

public interface IInboxClassificationService
{
    IReadOnlyList<string> Classify(string source, JsonDocument contentJson);
}
