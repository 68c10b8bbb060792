using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Redaction.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Pipeline;

/// <summary>
/// Post-execute filter that applies redaction to plugin results BEFORE they leave the host.
///
/// This is the defense-in-depth boundary — the result that reaches the client/LLM layer
/// has been tokenized.
/// </summary>
public sealed class RedactionPipelineFilter
{
    /// <summary>
    /// Dependencies are stored as given; none of them is null-checked.
    /// </summary>
    private readonly IRedactionRegistry _registry;
    private readonly IJsonRedactor _redactor;
    private readonly IPluginAuditLog _auditLog;

    public RedactionPipelineFilter(
        IRedactionRegistry registry,
        IJsonRedactor redactor,
        IPluginAuditLog auditLog)
    {
        _registry = registry;
        _redactor = redactor;
        _auditLog = auditLog;
    }

    /// <summary>
    /// Redact a plugin result before returning it to external callers.
    /// Only MustTokenize rules are applied here.
    /// </summary>
    public async Task<PluginResult> ApplyAsync(
        PluginResult result,
        string pluginKey,
        CancellationToken ct = default)
    {
        // Only Must rules are applied here; rules of any other kind have no effect at this
        // point.
        var mustRedactRules = _registry.GetRulesForPlugin(pluginKey)
            .Where(r => r.Kind == RedactionKind.Must)
            .ToList();

        // With no applicable rules the original result goes back untouched: no audit entry is
        // written and nothing is disposed.
        if (mustRedactRules.Count == 0)
            return result;

        // Redact item
        JsonDocument? redactedItem = result.Item is not null
            ? _redactor.Redact(result.Item, pluginKey, mustRedactRules)
            : null;

        // Redact items
        List<JsonDocument>? redactedItems = null;
        // An empty Items list is left as is instead of being replaced by null.
        if (result.Items is { Count: > 0 })
        {
            redactedItems = new List<JsonDocument>(result.Items.Count);
            foreach (var item in result.Items)
                redactedItems.Add(_redactor.Redact(item, pluginKey, mustRedactRules));
        }

        // Log that redaction happened so we can track token coverage
        await _auditLog.LogAsync(new PluginAuditEvent(
            PluginName: pluginKey,
            EventType: "redaction_applied",
            Details: $"Tokenized {mustRedactRules.Count} MustRedact rules, categories: " +
                     $"{string.Join(", ", mustRedactRules.Select(r => r.Category).Distinct())}"), ct)
            .ConfigureAwait(false);

        // Dispose original docs
        result.Item?.Dispose();
        // Originals are disposed only after every redaction succeeded; if the redactor throws, the
        // caller still owns the undisposed originals.
        if (result.Items is not null)
            foreach (var doc in result.Items) doc.Dispose();

        // Return result with redacted items
        return result with
        {
            Item = redactedItem,
            Items = redactedItems,
        };
    }
}
