/*
 * Escalates a Jira-sourced inbox message within Jira itself. It applies only when the message
 * source is jira in any letter case, is active when the jira plugin is registered, and is
 * configured when the credentials check passes. SearchTargetsAsync and GetPriorityOptionsAsync
 * both need the message's RemoteKey as the issue key. Each sends it with an operation name to
 * DispatchItemsAsync and maps the returned JSON items to assignable-user targets or to priority
 * options. DispatchItemsAsync holds the shared plugin call, unwrapping and exception handling, so
 * a missing key, a missing plugin or any plugin failure yields an empty list.
 */
using System.Text.Json;

using ValraVan.Application.Abstractions.Inbox.Escalation;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;

using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox.Escalation;

/// <summary>
/// Same-channel Jira destination — escalate an inbox row by
/// assigning the source Jira issue. Applicable only for
/// <c>source == "jira"</c>; targets are the issue's assignable users
/// and priorities come from the issue's project.
///
/// The cross-channel half (creating a new Jira issue from a non-Jira
/// message) is <see cref="JiraCrossChannelEscalationProvider"/>.
///
/// See docs/SPECIFICATION-INBOX.md §8.3, §9.14.
/// </summary>
public sealed class JiraEscalationProvider : IEscalationDestinationProvider
{
    /// <summary>
    /// Used for the registration check and for every operation sent by DispatchItemsAsync.
    /// </summary>
    private readonly IPluginRegistry _plugins;
    /// <summary>
    /// Consulted only by IsConfiguredAsync.
    /// </summary>
    private readonly IPluginCredentialsCheck _creds;
    private readonly ILogger<JiraEscalationProvider> _logger;

    public JiraEscalationProvider(
        IPluginRegistry plugins,
        IPluginCredentialsCheck creds,
        ILogger<JiraEscalationProvider> logger)
    {
        _plugins = plugins;
        _creds = creds;
        _logger = logger;
    }

    public string ChannelKey => "jira";

    public string DisplayName => "Jira";

    public bool IsCrossChannel => false;

    // Case-insensitive source check — callers may pass mixed case.
    public bool AppliesTo(EscalationContext ctx) =>
        string.Equals(ctx.Source, "jira", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Activity needs only the registered plugin; credentials are a separate IsConfiguredAsync
    /// check.
    /// </summary>
    public bool IsActive(EscalationContext ctx) =>
        _plugins.HasPlugin("jira");

    public Task<bool> IsConfiguredAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default) =>
        _creds.IsConfiguredAsync("jira", scope, ct);

    public async Task<IReadOnlyList<EscalationTarget>> SearchTargetsAsync(
        EscalationContext ctx,
        string query,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        // RemoteKey is the source issue key; without it there is no issue whose assignable users
        // could be searched.
        if (string.IsNullOrEmpty(ctx.RemoteKey) || !_plugins.HasPlugin("jira"))
        {
            return Array.Empty<EscalationTarget>();
        }

        // Assignable users for the issue — Jira accountIds plus
        // emails.
        IReadOnlyList<JsonDocument> items = await DispatchItemsAsync(
            "issue:assignable_search",
            new
            {
                issue_key = ctx.RemoteKey,
                query = query ?? string.Empty,
                max_results = 50
            },
            scope,
            ct).ConfigureAwait(false);

        List<EscalationTarget> targets = new();
        foreach (JsonDocument doc in items)
        {
            JsonElement root = doc.RootElement;

            string? accountId = root.TryGetProperty("accountId", out JsonElement idEl)
                ? idEl.GetString()
                : null;

            // Users without an accountId are dropped, since the accountId becomes the target id.
            if (string.IsNullOrEmpty(accountId))
            {
                continue;
            }

            string? displayName = root.TryGetProperty("displayName", out JsonElement dnEl)
                ? dnEl.GetString()
                : null;

            string? email = root.TryGetProperty("emailAddress", out JsonElement emEl)
                ? emEl.GetString()
                : null;

            // Display falls back to the accountId, e.g. accountId "abc" with a blank displayName
            // shows as abc; the email goes in Hint and may be null.
            targets.Add(new EscalationTarget(
                Id: accountId,
                DisplayName: string.IsNullOrWhiteSpace(displayName) ? accountId : displayName,
                Kind: "user",
                Hint: email));
        }

        return targets;
    }

    public async Task<IReadOnlyList<EscalationPriorityOption>> GetPriorityOptionsAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        // Priorities are looked up per issue, so the same guards apply: no RemoteKey or no plugin
        // gives an empty list.
        if (string.IsNullOrEmpty(ctx.RemoteKey) || !_plugins.HasPlugin("jira"))
        {
            return Array.Empty<EscalationPriorityOption>();
        }

        // Only the issue key is sent to the project_priorities operation.
        IReadOnlyList<JsonDocument> items = await DispatchItemsAsync(
            "issue:project_priorities",
            new { issue_key = ctx.RemoteKey },
            scope,
            ct).ConfigureAwait(false);

        List<EscalationPriorityOption> options = new();
        foreach (JsonDocument doc in items)
        {
            JsonElement root = doc.RootElement;

            string? id = root.TryGetProperty("id", out JsonElement idEl)
                ? idEl.GetString()
                : null;

            // Priorities without an id are skipped, and a blank name falls back to the id.
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            string? name = root.TryGetProperty("name", out JsonElement nameEl)
                ? nameEl.GetString()
                : null;

            options.Add(new EscalationPriorityOption(
                Id: id,
                DisplayName: string.IsNullOrWhiteSpace(name) ? id : name));
        }

        return options;
    }

    /// <summary>Executes a plugin operation and returns its items.
    /// Nothing on any failure. Ownership of the documents passes to
    /// the caller.</summary>
    private async Task<IReadOnlyList<JsonDocument>> DispatchItemsAsync(
        string op,
        object parameters,
        ScopeContext scope,
        CancellationToken ct)
    {
        // Request building sits inside the try as well, so serialization errors and plugin
        // exceptions both end as an empty list.
        try
        {
            PluginRequest request = new()
            {
                Operation = PluginOperation.Execute,
                OperationString = op,
                Parameters = JsonSerializer.SerializeToDocument(parameters),
                Context = scope
            };

            // An Item whose root is not a JSON object makes the TryGetProperty check below throw,
            // and the catch turns that into an empty list.
            PluginResult result = await _plugins
                .ExecuteAsync("jira", request, ct)
                .ConfigureAwait(false);

            // A result that sets just Item is unwrapped from its items array, as the
            // cross-channel providers do.
            if (result.Success && result.Items is null && result.Item is not null
                && result.Item.RootElement.TryGetProperty("items", out JsonElement wrapped)
                && wrapped.ValueKind == JsonValueKind.Array)
            {
                // For {"items":[{"id":"1"},{"id":"2"}]} this yields two documents with roots
                // {"id":"1"} and {"id":"2"}, each a fresh parse of the element's raw text.
                List<JsonDocument> unwrapped = new();
                foreach (JsonElement el in wrapped.EnumerateArray())
                {
                    unwrapped.Add(JsonDocument.Parse(el.GetRawText()));
                }

                return unwrapped;
            }

            // Reached when no unwrapping applied: a failure, or a success with neither Items nor
            // an items-array Item, gives empty.
            if (!result.Success || result.Items is null)
            {
                return Array.Empty<JsonDocument>();
            }

            // Items is returned as is; a result that sets both Items and Item never reaches the
            // unwrap branch, so Item is ignored.
            return result.Items;
        }
        catch (Exception ex)
        {
            // Jira being down / token expired is genuinely
            // best-effort here — log and return empty.
            _logger.LogDebug(ex,
                "Jira escalation lookup {Op} failed (best-effort, returning none)",
                op);
            return Array.Empty<JsonDocument>();
        }
    }
}
