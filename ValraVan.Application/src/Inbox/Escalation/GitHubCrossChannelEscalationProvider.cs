/*
 * Offers GitHub issue creation as an escalation destination for messages from any source. It
 * reports itself active when a plugin keyed "github" is registered, and configured when the
 * credentials check passes for that key and scope. Target and recipient searches each build a
 * PluginRequest, run it through the registry, and map each returned JSON item to an
 * EscalationTarget; ExtractItems unwraps an "items" array when the plugin sets only Item.
 * Recipient search takes a repository already picked from the target search as containerId. Any
 * failed result or exception yields an empty list instead of an error, and no priorities are
 * offered.
 */
using System.Text.Json;

using ValraVan.Application.Abstractions.Inbox.Escalation;
using ValraVan.Application.Abstractions.Plugins;
using ValraVan.Plugin.Abstractions;

using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox.Escalation;

/// <summary>
/// GitHub cross-channel destination — create a GitHub Issue from any
/// inbox message (GitHub, Jira, Mail, kiosk…). Active when the GitHub
/// plugin is installed; configured when its credentials are set for
/// the scope.
///
/// <c>SearchTargetsAsync</c> lists the scope's GitHub repos and
/// <c>SearchRecipientsAsync</c> a repo's assignable users (both best
/// effort); no priorities are offered.
///
/// See docs/SPECIFICATION-INBOX.md §8.3, §9.14.
/// </summary>
public sealed class GitHubCrossChannelEscalationProvider : IEscalationDestinationProvider
{
    /// <summary>
    /// Used both to check that the github plugin is registered and to execute its operations.
    /// </summary>
    private readonly IPluginRegistry _plugins;
    /// <summary>
    /// Consulted only by IsConfiguredAsync; neither search method calls it.
    /// </summary>
    private readonly IPluginCredentialsCheck _creds;
    private readonly ILogger<GitHubCrossChannelEscalationProvider> _logger;

    public GitHubCrossChannelEscalationProvider(
        IPluginRegistry plugins,
        IPluginCredentialsCheck creds,
        ILogger<GitHubCrossChannelEscalationProvider> logger)
    {
        _plugins = plugins;
        _creds = creds;
        _logger = logger;
    }

    public string ChannelKey => "github-create";

    public string DisplayName => "GitHub (create issue)";

    public bool IsCrossChannel => true;

    public bool AppliesTo(EscalationContext ctx) => true;

    /// <summary>
    /// Depends only on plugin registration, so a registered plugin without credentials is active
    /// yet fails IsConfiguredAsync.
    /// </summary>
    public bool IsActive(EscalationContext ctx) =>
        _plugins.HasPlugin("github");

    public Task<bool> IsConfiguredAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default) =>
        _creds.IsConfiguredAsync("github", scope, ct);

    public async Task<IReadOnlyList<EscalationTarget>> SearchTargetsAsync(
        EscalationContext ctx,
        string query,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        // Without a registered plugin there is nothing to execute, so return empty before building
        // a request.
        if (!_plugins.HasPlugin("github"))
        {
            return Array.Empty<EscalationTarget>();
        }

        try
        {
            // Sends per_page = 100 and no query text, so any filtering is done locally below on
            // whatever the plugin returns.
            PluginRequest request = new()
            {
                Operation = PluginOperation.Execute,
                OperationString = "repo:list",
                Parameters = JsonSerializer.SerializeToDocument(
                    new { per_page = 100 }),
                Context = scope
            };

            PluginResult result = await _plugins
                .ExecuteAsync("github", request, ct)
                .ConfigureAwait(false);

            // A failed plugin result is treated like no matches rather than surfaced as an error.
            if (!result.Success)
            {
                return Array.Empty<EscalationTarget>();
            }

            // Items wins when set; otherwise a lone Item is unwrapped from its "items" array, and
            // a null Item gives an empty list.
            IReadOnlyList<JsonDocument> items = result.Items ?? ExtractItems(result.Item);
            // Null becomes empty and whitespace is trimmed, so a query of only spaces keeps every
            // repository.
            string q = (query ?? string.Empty).Trim();

            List<EscalationTarget> targets = new();
            foreach (JsonDocument doc in items)
            {
                JsonElement root = doc.RootElement;
                string? fullName = root.TryGetProperty("full_name", out JsonElement fnEl)
                    ? fnEl.GetString()
                    : null;

                // Entries without a full_name are dropped, since the name is both the target's id
                // and its label.
                if (string.IsNullOrEmpty(fullName))
                {
                    continue;
                }

                // Case-insensitive substring match, e.g. query "api" keeps "Org/API-Gateway" but
                // drops "Org/web".
                if (q.Length > 0
                    && !fullName.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Repos are picked by their full name — id and
                // displayName are both full name.
                targets.Add(new EscalationTarget(
                    Id: fullName,
                    DisplayName: fullName,
                    Kind: "repository",
                    Hint: null));
            }

            return targets;
        }
        catch (Exception ex)
        {
            // Best effort — a down GitHub at search time just yields
            // an empty list.
            _logger.LogDebug(ex,
                "GitHub cross-channel repo lookup failed (best-effort, returning none)");
            return Array.Empty<EscalationTarget>();
        }
    }

    public Task<IReadOnlyList<EscalationPriorityOption>> GetPriorityOptionsAsync(
        EscalationContext ctx,
        ScopeContext scope,
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<EscalationPriorityOption>>(
            Array.Empty<EscalationPriorityOption>());

    // Best-effort recipient search for the create-issue form when the
    // target repo (containerId) is already known. Lists repo
    // assignable users; empty on any failure.
    public async Task<IReadOnlyList<EscalationTarget>> SearchRecipientsAsync(
        EscalationContext ctx,
        string containerId,
        string query,
        ScopeContext scope,
        CancellationToken ct = default)
    {
        // Recipients are looked up within a repository, so an empty containerId returns empty
        // without calling the plugin.
        if (!_plugins.HasPlugin("github") || string.IsNullOrEmpty(containerId))
        {
            return Array.Empty<EscalationTarget>();
        }

        try
        {
            // Unlike the repo search, the query goes to the plugin along with count = 30, and no
            // local filtering is applied to the logins that come back.
            PluginRequest request = new()
            {
                Operation = PluginOperation.Execute,
                OperationString = "assignable:search",
                Parameters = JsonSerializer.SerializeToDocument(
                    new { repository = containerId, q = query ?? string.Empty, count = 30 }),
                Context = scope
            };

            PluginResult result = await _plugins
                .ExecuteAsync("github", request, ct)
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
                // Only login is read; it serves as both id and display name, and items without one
                // are skipped.
                string? login = root.TryGetProperty("login", out JsonElement lEl) ? lEl.GetString() : null;
                if (!string.IsNullOrEmpty(login))
                {
                    targets.Add(new EscalationTarget(login, login, "user", null));
                }
            }
            return targets;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "GitHub cross-channel assignable lookup failed (best-effort, returning none)");
            return Array.Empty<EscalationTarget>();
        }
    }

    /// <summary>
    /// Re-parses each element of a top-level "items" array into its own JsonDocument, e.g.
    /// {"items":[{"login":"a"}]} yields one document whose root is {"login":"a"}; a null item, a
    /// non-object root, or a missing or non-array items property all give an empty list.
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
