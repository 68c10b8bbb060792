using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Assembles the per-row operation list from <see cref="IInboxActionProvider"/>s — the
/// inbox counterpart of <c>WorkflowActionCatalogue</c>, but effect-originated: actions
/// are data the producing plugin declares about the row, not static metadata.
/// Providers fail open per plugin, so one malfunctioning plugin cannot strip another's
/// actions from the same query.
/// </summary>
public sealed class InboxActionCatalogue
{
    private readonly IEnumerable<IInboxActionProvider> _providers;
    private readonly ILogger<InboxActionCatalogue> _logger;

    public InboxActionCatalogue(IEnumerable<IInboxActionProvider> providers, ILogger<InboxActionCatalogue> logger)
    {
        _providers = providers;
        _logger = logger;
    }

    /// <summary>
    /// Actions for one row. <paramref name="suggestedOperation"/> is the classification's
    /// suggestion — surfaced even when its own plugin isn't installed (so the user sees
    /// the intent, just not an onramp for it). The producer's own actions of the same
    /// operation subsume the suggestion.
    /// </summary>
    public IReadOnlyList<InboxOfferedAction> For(
        string source,
        string contentType,
        string? aggregateKey,
        string? status,
        JsonElement? content,
        string? suggestedOperation,
        IReadOnlyDictionary<string, string>? suggestedParameters)
    {
        // Holds provider actions first and the suggestion last, so a provider action of the same
        // operation always wins over the suggestion.
        List<InboxOfferedAction> actions = [];

        // A blank source matches no plugin key, so only the suggestion can appear for such a row.
        if (!string.IsNullOrWhiteSpace(source))
        {
            InboxActionSubject subject = new(source, contentType, aggregateKey, status, content);
            // Plugin keys compare case-insensitively; every provider registered under the same key
            // contributes, in registration order.
            foreach (IInboxActionProvider provider in _providers.Where(
                p => string.Equals(p.PluginKey, source, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    actions.AddRange(provider.ActionsFor(subject));
                }
                catch (Exception ex)
                {
                    // Fail open: the row still renders, just without that plugin's actions.
                    _logger.LogWarning(ex,
                        "Inbox action provider for {Plugin} failed on a {ContentType} row; its actions are omitted from this row.",
                        provider.PluginKey, contentType);
                }
            }
        }

        // The duplicate check is case-insensitive, so "Video.Transform" from a provider subsumes a
        // "video.transform" suggestion.
        if (!string.IsNullOrWhiteSpace(suggestedOperation)
            && !actions.Any(a => string.Equals(a.Operation, suggestedOperation, StringComparison.OrdinalIgnoreCase)))
        {
            actions.Add(new InboxOfferedAction(
                suggestedOperation, Humanise(suggestedOperation), suggestedParameters, false, null));
        }

        return actions;
    }

    /// <summary>Fallback label from an operation id, e.g. "video.transform" → "Video transform".</summary>
    internal static string Humanise(string operation)
    {
        int dot = operation.LastIndexOf('.');
        // A trailing dot yields an empty tail, so the whole id is kept: "video." stays "video."
        // rather than becoming blank.
        string tail = dot >= 0 && dot < operation.Length - 1 ? operation[(dot + 1)..] : operation;
        string spaced = tail.Replace('_', ' ').Replace('-', ' ').Trim();
        // Separators only, such as "a.__", leave nothing after trimming, so the raw id is returned
        // instead of an empty label.
        return spaced.Length == 0 ? operation : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }
}
