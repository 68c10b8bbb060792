using System.Text.Json;
using ValraVan.Plugin.Abstractions.Inbox;

namespace ValraVan.Plugin.GitHub.Inbox;

public sealed class GitHubInboxClassifier : IInboxClassifier
{
    public string Source => "github";

    /// <summary>
    /// GitHub puts `labels` at the document root on pull-request /
    /// issue / repository snapshots — the native text the rule family
    /// scans so labels carry signal beside title, summary and author.
    /// </summary>
    public IReadOnlyList<string> ExtractNativeTerms(JsonDocument contentJson)
    {
        var labels = new List<string>();
        var root = contentJson.RootElement;
        // A non-object root or missing labels array yields an empty list, never null.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("labels", out var element)
            || element.ValueKind != JsonValueKind.Array)
        {
            return labels;
        }

        foreach (var item in element.EnumerateArray())
        {
            // Labels may be objects carrying a name or bare strings; anything else is skipped.
            var text = item.ValueKind switch
            {
                JsonValueKind.Object when item.TryGetProperty("name", out var name)
                    && name.ValueKind == JsonValueKind.String => name.GetString(),
                JsonValueKind.String => item.GetString(),
                _ => null,
            };
            // Blank or whitespace-only names add no term.
            if (!string.IsNullOrWhiteSpace(text))
            {
                labels.Add(text);
            }
        }

        return labels;
    }
}
