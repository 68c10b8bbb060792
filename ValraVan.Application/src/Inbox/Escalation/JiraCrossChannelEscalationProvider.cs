/*
 * Offers creation of a new Jira issue as an escalation destination for messages whose source is
 * not jira. It is active when a plugin keyed "jira" is registered, and configured when the
 * credentials check passes for the scope. SearchTargetsAsync asks the plugin for projects matching
 * the query and maps each one to a target keyed by its project key. SearchRecipientsAsync then
 * takes that key as containerId and asks for the project's assignable users. Both searches unwrap
 * a lone Item with ExtractItems and return an empty list on a failed result or any exception;
 * priorities are left empty.
 */
using System.Text.Json;

using ValraVan.Application.Abstractions.Inbox.Escalation;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;

using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox.Escalation;

/// <summary>
/// Jira cross-channel destination — create a Jira issue from any
/// inbox message (GitHub, Mail, kiosk…, but not a Jira message: that
/// same-channel case is the Jira provider).
///
/// <c>SearchTargetsAsync</c> lists projects; <c>SearchRecipientsAsync</c>
/// lists assignable users once a project (containerId) is known.
/// Priorities are project-supplied later (no project passed), so an
/// empty list here.
///
/// See docs/SPECIFICATION-INBOX.md §8.3, §9.14.
/// </summary>
public sealed class JiraCrossChannelEscalationProvider
    : IEscalationDestinationProvider
{
    /// <summary>
    /// Used both to check that the jira plugin is registered and to execute its operations.
    /// </summary>
    private readonly IPluginRegistry _plugins;
    /// <summary>
    /// Consulted only by IsConfiguredAsync; the searches do not call it.
    /// </summary>
    private readonly IPluginCredentialsCheck _creds;
    private readonly ILogger<JiraCrossChannelEscalationProvider> _logger;

    public JiraCrossChannelEscalationProvider(
        IPluginRegistry plugins,
        IPluginCredentialsCheck creds,
        ILogger<JiraCrossChannelEscalationProvider> logger)
    {
        _plugins = plugins;
        _creds = creds;
        _logger = logger;
    }

    /// <summary>
    /// Differs from JiraEscalationProvider's "jira" key; the two AppliesTo checks are
    /// complementary, so a given source matches exactly one of them, and a null source matches this
    /// one.
    /// </summary>
    public string ChannelKey => "jira-create";

    public string DisplayName => "Jira (create issue)";

    public bool IsCrossChannel => true;

    // Cross-channel Jira creation only makes sense from a message that
    // did NOT come from Jira (a Jira source gets the same-channel
    // Jira provider instead). Case-insensitive source compare.
    public bool AppliesTo(EscalationContext ctx) =>
        !string.Equals(ctx.Source, "jira", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Activity depends only on registration; credentials are checked separately by
    /// IsConfiguredAsync.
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
        // No plugin means nothing to query, so return empty without building a request.
        if (!_plugins.HasPlugin("jira"))
        {
            return Array.Empty<EscalationTarget>();
        }

        try
        {
            // The query is passed to the plugin with max_results = 30; unlike the GitHub repo
            // search, the results are not filtered again locally.
            PluginRequest request = new()
            {
                Operation = PluginOperation.Execute,
                OperationString = "issue:list_projects",
                Parameters = JsonSerializer.SerializeToDocument(
                    new { query = query ?? string.Empty, max_results = 30 }),
                Context = scope
            };

            PluginResult result = await _plugins
                .ExecuteAsync("jira", request, ct)
                .ConfigureAwait(false);

            // A failed result reads as no projects rather than an error.
            if (!result.Success)
            {
                return Array.Empty<EscalationTarget>();
            }

            // Items takes precedence; otherwise a lone Item is unwrapped from its "items" array.
            IReadOnlyList<JsonDocument> items = result.Items ?? ExtractItems(result.Item);
            List<EscalationTarget> targets = new();
            foreach (JsonDocument doc in items)
            {
                JsonElement root = doc.RootElement;
                string? key = root.TryGetProperty("key", out JsonElement kEl)
                    ? kEl.GetString()
                    : null;

                // A project without a key has no usable id and could not later serve as
                // containerId, so it is skipped.
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                string? name = root.TryGetProperty("name", out JsonElement nEl)
                    ? nEl.GetString()
                    : null;

                // Display falls back to the key, e.g. {"key":"OPS","name":""} shows as OPS while
                // {"key":"OPS","name":"Operations"} shows Operations; the id stays OPS either way.
                targets.Add(new EscalationTarget(
                    Id: key,
                    DisplayName: string.IsNullOrWhiteSpace(name) ? key : name,
                    Kind: "project",
                    Hint: null));
            }

            return targets;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Jira cross-channel project lookup failed (best-effort, returning none)");
            return Array.Empty<EscalationTarget>();
        }
    }

    public Task<IReadOnlyList<EscalationPriorityOption>> GetPriorityOptionsAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<EscalationPriorityOption>>(
            Array.Empty<EscalationPriorityOption>());

    /// <summary>
    /// Second step after a project is picked: containerId is the project key that
    /// SearchTargetsAsync returned as a target id, and it is sent to the plugin as project.
    /// </summary>
    public async Task<IReadOnlyList<EscalationTarget>> SearchRecipientsAsync(
        EscalationContext ctx,
        string containerId,
        string query,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        // Without a project there is nothing to scope the search to, so return empty before any
        // plugin call.
        if (!_plugins.HasPlugin("jira") || string.IsNullOrEmpty(containerId))
        {
            return Array.Empty<EscalationTarget>();
        }

        try
        {
            // Scoped by project rather than by issue, with max_results = 50; the same-channel
            // provider sends issue_key instead.
            PluginRequest request = new()
            {
                Operation = PluginOperation.Execute,
                OperationString = "issue:assignable_search",
                Parameters = JsonSerializer.SerializeToDocument(
                    new { project = containerId, query = query ?? string.Empty, max_results = 50 }),
                Context = scope
            };

            PluginResult result = await _plugins
                .ExecuteAsync("jira", request, ct)
                .ConfigureAwait(false);

            if (!result.Success)
            {
                return Array.Empty<EscalationTarget>();
            }

            IReadOnlyList<JsonDocument> items = result.Items ?? ExtractItems(result.Item);
            List<EscalationTarget> targets = new();
            foreach (JsonDocument doc in items)
            {
                JsonElement root = doc.RootElement;
                string? accountId = root.TryGetProperty("accountId", out JsonElement aEl) ? aEl.GetString() : null;
                // Users without an accountId are skipped, since the accountId becomes the target
                // id.
                if (string.IsNullOrEmpty(accountId))
                {
                    continue;
                }
                string? display = root.TryGetProperty("displayName", out JsonElement dEl) ? dEl.GetString() : null;
                string? email = root.TryGetProperty("emailAddress", out JsonElement mEl) ? mEl.GetString() : null;
                // The display name falls back to the accountId; the email, possibly null, is
                // carried as the hint.
                targets.Add(new EscalationTarget(
                    accountId,
                    string.IsNullOrWhiteSpace(display) ? accountId : display,
                    Kind: "user",
                    Hint: email));
            }
            return targets;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Jira cross-channel assignable lookup failed (best-effort, returning none)");
            return Array.Empty<EscalationTarget>();
        }
    }

    /// <summary>
    /// Same unwrapping as the GitHub provider: each element of a top-level "items" array becomes
    /// its own JsonDocument, and any other shape gives an empty list.
    /// </summary>
    private static List<JsonDocument> ExtractItems(JsonDocument? item)
    {
        if (item is null)
        {
            return new List<JsonDocument>();
        }

        JsonElement root = item.RootElement;
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("items", out JsonElement arr)
            && arr.ValueKind == JsonValueKind.Array)
        {
            return arr.EnumerateArray()
                .Select(e => JsonDocument.Parse(e.GetRawText()))
                .ToList();
        }

        return new List<JsonDocument>();
    }
}
