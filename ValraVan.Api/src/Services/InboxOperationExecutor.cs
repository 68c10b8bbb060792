/*
 * Runs the operation an inbox item offers, on behalf of a user. ExecuteAsync loads the item in the
 * caller's scope and asks the action catalogue what the row offers. It picks one action, splits
 * its "plugin.operation" key, and has the plugin's resolver build a command. It then enforces
 * consent and dispatches the command. After a successful send it may refresh the item's content
 * from a GitHub read, then asks the approval gate whether the row can be auto-resolved. Problems
 * before dispatch return a failed result with a message instead of throwing.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.GitHub.Commands;
using ValraVan.Plugin.Host.Consent;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ValraVan.Api.Services;

internal sealed class InboxOperationExecutor
{
    private readonly IInboxService _inboxService;
    private readonly IPluginDispatcher _pluginDispatcher;
    private readonly IEnumerable<IPluginCommandResolver> _resolvers;
    private readonly IInboxApprovalGate _gate;
    /// <summary>
    /// Optional; when absent, read results never refresh item content.
    /// </summary>
    private readonly IInboxAggregateStore? _aggregates;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Optional; when absent nothing is offered, so every call fails before dispatch.
    /// </summary>
    private readonly ValraVan.Application.Inbox.InboxActionCatalogue? _actions;
    private readonly TypedDispatchConsentGate? _consentGate;
    /// <summary>
    /// Builds the ScopeContext from (userId, tenantId), in that order.
    /// </summary>
    private readonly Func<string, string, ScopeContext> _makeScope;

    public InboxOperationExecutor(
        IInboxService inboxService,
        IPluginDispatcher pluginDispatcher,
        IEnumerable<IPluginCommandResolver> resolvers,
        IInboxApprovalGate gate,
        TypedDispatchConsentGate consentGate,
        Func<string, string, ScopeContext> makeScope,
        Microsoft.Extensions.Logging.ILogger logger,
        IInboxAggregateStore? aggregates = null,
        ValraVan.Application.Inbox.InboxActionCatalogue? actions = null)
    {
        _inboxService = inboxService;
        _pluginDispatcher = pluginDispatcher;
        _resolvers = resolvers;
        _gate = gate;
        _consentGate = consentGate;
        _makeScope = makeScope;
        _logger = logger;
        _aggregates = aggregates;
        _actions = actions;
    }

    public async Task<UiInboxOperationResult> ExecuteAsync(
        string? itemId, string userId, string tenantId, string? requested, CancellationToken ct)
    {
        var scope = _makeScope(userId, tenantId);
        if (!Guid.TryParse(itemId, out var guid))
            return new UiInboxOperationResult { Success = false, Error = "Invalid inbox item id." };

        var item = await _inboxService.GetByIdAsync(scope, guid, ct);
        if (item is null)
            return new UiInboxOperationResult { Success = false, Error = "Item not found." };

        var offered = _actions?.For(
            source: item.Source,
            contentType: item.ContentType,
            aggregateKey: item.AggregateKey,
            status: item.Status,
            content: item.ContentJson?.RootElement,
            suggestedOperation: item.SuggestedOperation,
            suggestedParameters: item.OperationParameters)
            ?? Array.Empty<ValraVan.Plugin.Abstractions.Inbox.InboxOfferedAction>();

        // A requested operation must be offered (case-insensitive), with no fallback. With no
        // request, the item's suggested operation is used if it is offered, otherwise the first
        // offered action.
        var chosen = !string.IsNullOrWhiteSpace(requested)
            ? offered.FirstOrDefault(a => string.Equals(a.Operation, requested, StringComparison.OrdinalIgnoreCase))
            : offered.FirstOrDefault(a => string.Equals(a.Operation, item.SuggestedOperation, StringComparison.OrdinalIgnoreCase))
                ?? (offered.Count > 0 ? offered[0] : null);

        if (chosen is null)
        {
            return new UiInboxOperationResult
            {
                Success = false,
                Error = string.IsNullOrWhiteSpace(requested) ? "This row has no callable operation."
                                                             : "This row does not offer '" + requested + "'."
            };
        }

        // Split at the first dot, so "github.pr.merge" gives plugin "github" and operation
        // "pr.merge". A key with no dot, a leading dot or a trailing dot is rejected.
        var dot = chosen.Operation.IndexOf('.', StringComparison.Ordinal);
        if (dot <= 0 || dot == chosen.Operation.Length - 1)
        {
            return new UiInboxOperationResult
            {
                Success = false,
                Error = "Malformed operation key '" + chosen.Operation + "' (expected <plugin>.<operation>)."
            };
        }

        var plugin = chosen.Operation[..dot];
        var operation = chosen.Operation[(dot + 1)..];

        IPluginCommandResolver? resolver = null;
        // The first resolver whose plugin name matches case-insensitively is used.
        foreach (var r in _resolvers)
        {
            if (string.Equals(r.PluginName, plugin, StringComparison.OrdinalIgnoreCase)) { resolver = r; break; }
        }
        if (resolver is null)
            return new UiInboxOperationResult { Success = false, Error = "No resolver registered for plugin '" + plugin + "'." };

        // Null or empty parameters become "{}", so resolvers always receive a JSON object.
        var paramsElement = chosen.Parameters is { Count: > 0 }
            ? JsonSerializer.SerializeToElement(chosen.Parameters)
            : JsonSerializer.SerializeToElement(new Dictionary<string, string>());

        var command = resolver.TryCreate(operation, paramsElement, scope);
        if (command is null)
        {
            return new UiInboxOperationResult
            {
                Success = false,
                Error = "Plugin '" + plugin + "' does not understand operation '" + operation + "'."
            };
        }

        try
        {
            // Consent is checked before sending. Any exception it raises is caught below, so the
            // command is not sent and the exception's message becomes the error.
            if (_consentGate is not null)
                await _consentGate.EnforceAsync(
                    plugin, operation, scope.UserId,
                    ct: ct,
                    tenantId: scope.TenantId,
                    callerChannel: scope.CallerChannel);

            await _pluginDispatcher.SendAsync(command, ct);
            _logger.LogInformation("Inbox {ItemId} executed {Plugin}.{Operation}", itemId, plugin, operation);

            // Comes after the send because it inspects the Response carried by the command once
            // dispatch has completed.
            await TryApplyReadResultAsync(scope, guid, item, command, ct);

            // The gate uses the ambient identity and the item as loaded before any refresh. When
            // approval is required and the caller cannot give it, the row stays open but the call
            // still reports success.
            var decision = await _gate.EvaluateForItemAsync(item, ct);
            if (decision.RequiresApproval && !decision.CallerCanApprove)
            {
                _logger.LogInformation(
                    "Inbox {ItemId} ran {Plugin}.{Operation} but is approval-gated — left pending for an approver",
                    itemId, plugin, operation);
            }
            else
            {
                // A failed auto-resolve is only logged; the dispatch itself still counts as
                // successful.
                try
                {
                    await _inboxService.ResolveAsync(
                        scope, guid,
                        new ResolveRequest
                        {
                            Notes = "Auto-completed via " + plugin + "." + operation,
                            Resolution = "completed"
                        }, ct);
                }
                catch (Exception doneEx)
                {
                    _logger.LogWarning(doneEx,
                        "Inbox {ItemId} dispatched {Plugin}.{Operation} OK but auto-complete failed",
                        itemId, plugin, operation);
                }
            }

            return new UiInboxOperationResult { Success = true, Message = "Dispatched " + plugin + "." + operation + "." };
        }
        catch (Exception ex)
        {
            // Catches failures from consent, dispatch and gate evaluation alike, and returns the
            // exception message as the error.
            _logger.LogWarning(ex, "Inbox {ItemId} dispatch of {Plugin}.{Operation} failed",
                itemId, plugin, operation);
            return new UiInboxOperationResult { Success = false, Error = ex.Message };
        }
    }

    private async Task TryApplyReadResultAsync(
        ScopeContext scope, Guid itemId,
        InboxItem item, IPluginCommand command, CancellationToken ct)
    {
        // Applies only when an aggregate store exists and the command is a GitHub read with a
        // response. Other commands leave the content unchanged.
        if (_aggregates is null) return;
        if (command is not GitHubGetByIdCommand { Response: { } response } read) return;

        var key = PayloadKey(read.Resource);
        if (key is null)
        {
            _logger.LogDebug(
                "Inbox {ItemId}: no payload key for read resource '{Resource}'; leaving content as-is",
                itemId, read.Resource);
            return;
        }

        // Refresh failures are logged and swallowed, so they never turn a successful dispatch into
        // an error.
        try
        {
            await _aggregates.RefreshItemContentAsync(
                scope.TenantId, itemId,
                MergeIntoEnvelope(item.ContentJson, key, response),
                ReadRemoteUpdatedAt(response), ct);
            _logger.LogInformation(
                "Inbox {ItemId} refreshed from the source after a read", itemId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Inbox {ItemId} ran its read but the refresh did not land", itemId);
        }
    }

    /// <summary>
    /// Maps the read resource (exact, case-sensitive) to the envelope key its payload is stored
    /// under, e.g. "pr" → "pull_request". Any other value gives null and skips the refresh.
    /// </summary>
    internal static string? PayloadKey(string resource) => resource switch
    {
        "pr"     => "pull_request",
        "issue"  => "issue",
        "repo"   => "repository",
        _        => null,
    };

    internal static string MergeIntoEnvelope(
        JsonDocument? existing, string key, JsonDocument fetched) =>
        Plugin.Abstractions.Inbox.InboxEnvelope.Merge(existing, key, fetched.RootElement);

    /// <summary>
    /// Returns updated_at only when the root is an object and the value is a string that parses
    /// under the invariant culture. A value with no offset is taken as UTC; one with +02:00 is
    /// shifted back two hours.
    /// </summary>
    private static DateTime? ReadRemoteUpdatedAt(JsonDocument response)
    {
        if (response.RootElement.ValueKind != JsonValueKind.Object) return null;
        if (!response.RootElement.TryGetProperty("updated_at", out var v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        return DateTime.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
            ? dt : null;
    }
}
