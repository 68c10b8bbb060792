using System.Text.Json;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Api.Services;

/// <summary>
/// Rule authoring for one tenant.
///
/// The tenant here is the signed-in user's own. A rule can only start work
/// this product ships, so save validates every definition key against the
/// definition store the dispatcher will start from.
///
/// The trigger kind is a closed set because the dispatcher only acts on the
/// kinds it knows; a free-text kind would save fine and then silently never fire.
/// </summary>
public sealed class ServerAutomationRuleService : IUiAutomationRuleService
{
    /// <summary>
    /// Fixed at construction; SaveAsync checks trigger kinds against this list with ordinal,
    /// case-sensitive comparison.
    /// </summary>
    public IReadOnlyList<string> TriggerKinds { get; }

    /// <summary>The tenant platform rules live under.</summary>
    private static readonly string PlatformTenant = WorkflowScope.Platform;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so stored action JSON and the
    /// UI's JSON cells round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Configuration keys whose bridges route the same events as platform rules; read as on only
    /// when the value is "true", ignoring case.
    /// </summary>
    private static readonly string[] BridgeEnabledKeys =
    [
        "Inbox:GithubLifecycleBridge:Enabled",
        "Inbox:JiraLifecycleBridge:Enabled"
    ];

    private readonly IAutomationRuleStore _store;
    private readonly IWorkflowDefinitionStore _definitions;
    private readonly IIdentityContext _identity;
    /// <summary>
    /// Optional; without configuration the bridge check in SetPlatformRuleEnabledAsync is skipped
    /// and enabling is never refused for it.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;

    public ServerAutomationRuleService(
        IAutomationRuleStore store,
        IWorkflowDefinitionStore definitions,
        IIdentityContext identity,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
    {
        _store = store;
        _definitions = definitions;
        _identity = identity;
        _configuration = configuration;
        TriggerKinds = ["inbox-lifecycle", "approval-decision", "schedule"];
    }

    public async Task<IReadOnlyList<UiAutomationRule>> ListAsync(
        CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // No tenant means nothing is listed, not an error.
        if (string.IsNullOrEmpty(tenantId))
            return [];

        // The caller's own rules are editable; platform rules arrive read-only.
        var mine = await _store.ListAsync(tenantId, ct).ConfigureAwait(false);
        // A platform caller's own list already holds the platform rules, so they are not fetched
        // twice.
        var platform = string.Equals(tenantId, PlatformTenant, StringComparison.Ordinal)
            ? Array.Empty<AutomationRule>()
            : await _store.ListAsync(PlatformTenant, ct).ConfigureAwait(false);

        // Own rules come first, then platform rules, each flagged by readOnly.
        var rules = mine.Select(r => Map(r, readOnly: false)).ToList();
        rules.AddRange(platform
            .Select(r => Map(r, readOnly: true)));

        return rules;
    }

    public string ScheduleTriggerKind => "schedule";

    /// <summary>
    /// "every 5m" for a schedule with a known period, null for anything else.
    /// Pure presentation over <see cref="ScheduleInterval"/>.
    /// </summary>
    public string? DescribeScheduleInterval(string? filter)
    {
        var seconds = ScheduleInterval.SecondsOf(filter);
        if (seconds is null) return null;
        return "every " + Humanize(seconds.Value);
    }

    /// <summary>
    /// Truncates to the largest whole unit: 90 gives "1m", 5400 gives "1h", 172800 gives "2d".
    /// </summary>
    private static string Humanize(long seconds) =>
        seconds switch
        {
            < 60 => $"{seconds}s",
            < 3600 => $"{seconds / 60}m",
            < 86_400 => $"{seconds / 3600}h",
            _ => $"{seconds / 86_400}d"
        };

    /// <summary>
    /// Returns null on success or an operator-readable message; nothing is stored unless every
    /// check passes.
    /// </summary>
    public async Task<string?> SaveAsync(UiAutomationRule rule, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rule);

        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId))
            return "No tenant in the current identity.";
        if (string.IsNullOrWhiteSpace(rule.Id))
            return "A rule needs an id.";
        if (!TriggerKinds.Contains(rule.TriggerKind, StringComparer.Ordinal))
            return $"'{rule.TriggerKind}' is not a trigger the dispatcher acts on. " +
                   $"Use one of: {string.Join(", ", TriggerKinds)}.";

        // Actions are checked in order and the first bad one stops the save, so the message names
        // only that action.
        var actions = new List<StartWorkflowAction>(rule.Actions.Count);
        foreach (var action in rule.Actions)
        {
            if (string.IsNullOrWhiteSpace(action.DefinitionKey))
                return "Every action needs a definition key.";
            if (!TryParse(action.StartInputJson, out Dictionary<string, string>? startInput))
                return $"Action '{action.DefinitionKey}': start input is not a JSON object of string values.";
            if (!TryParse(action.ParticipantsJson, out Dictionary<string, string>? participants))
                return $"Action '{action.DefinitionKey}': participants is not a JSON object.";

            // TryParse only returns true with a non-null value, so the null-forgiving operators
            // hold.
            actions.Add(new StartWorkflowAction(
                action.DefinitionKey, participants!, startInput!, action.AdvanceOnStart));
        }

        // The tenant always comes from the identity, never from the submitted rule, so a rule
        // cannot be saved under another tenant. A blank filter is stored as null.
        var candidate = new AutomationRule(
            rule.Id.Trim(),
            tenantId,
            rule.Enabled,
            new AutomationTrigger(
                rule.TriggerKind,
                string.IsNullOrWhiteSpace(rule.TriggerFilter) ? null : rule.TriggerFilter.Trim()),
            actions);

        // Definition keys are checked only after the whole rule is assembled, so shape errors are
        // reported first.
        var unstartable = await AutomationRuleValidation.FirstUnstartableActionAsync(
            _definitions, candidate, ct).ConfigureAwait(false);
        if (unstartable is not null)
            return unstartable;

        await _store.UpsertAsync(candidate, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Switch a platform rule on or off. Only an admin may do so, and enabling
    /// is refused while a lifecycle bridge that routes the same events is on.
    /// </summary>
    public async Task<string?> SetPlatformRuleEnabledAsync(string id, bool enabled,
        CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        if (string.IsNullOrEmpty(tenantId))
            return "No tenant in the current identity.";
        if (string.IsNullOrWhiteSpace(id))
            return "A rule id is required.";
        // Either role name is accepted.
        if (!_identity.IsInRole("admin") && !_identity.IsInRole("ValraVan-admin"))
            return "Changing a platform rule requires the admin role.";

        var platform = await _store.GetAsync(WorkflowScope.Platform, id.Trim(), ct)
            .ConfigureAwait(false);
        // Only rules under the platform scope can be switched here; the caller's tenant id is not
        // used for the lookup.
        if (platform is null)
            return $"'{id}' is not a rule this product ships, so there is nothing here to switch.";
        // Already in the asked state: success with no write, and no bridge check.
        if (platform.Enabled == enabled)
            return null;

        // With a bridge on and the rule on, every event would be processed
        // twice, so enabling the rule is refused while either bridge flag is on.
        if (enabled && _configuration is not null)
        {
            foreach (var key in BridgeEnabledKeys)
            {
                var bridgeOn = string.Equals(
                    _configuration[key],
                    "true",
                    StringComparison.OrdinalIgnoreCase);
                if (bridgeOn)
                    return $"'{key}' is on, and this rule routes the same events. Enabling both " +
                           "would process every action twice. Turn the bridge off first.";
            }
        }

        // Only the Enabled flag changes; the rest of the platform rule is written back as read.
        await _store.UpsertAsync(platform with { Enabled = enabled }, ct)
            .ConfigureAwait(false);
        return null;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        var tenantId = _identity.TenantId;
        // Deletes only within the caller's tenant; an id belonging to another tenant is not
        // reached.
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrWhiteSpace(id))
            return false;
        return await _store.DeleteAsync(tenantId, id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An absent or blank cell means "none" (an empty map), so a rule authored
    /// without participants or start input still parses; anything else that is
    /// not an object is rejected where the operator can see it.
    /// </summary>
    private static bool TryParse<T>(string? json, out T? value)
    {
        // "{}" gives an empty map, so a blank cell stores as an empty object rather than null.
        if (string.IsNullOrWhiteSpace(json))
        {
            value = JsonSerializer.Deserialize<T>("{}", Json);
            return true;
        }

        try
        {
            value = JsonSerializer.Deserialize<T>(json, Json);
            // The literal "null" parses to null and is rejected like malformed JSON.
            return value is not null;
        }
        catch (JsonException)
        {
            value = default;
            return false;
        }
    }

    private static UiAutomationRule Map(AutomationRule r, bool readOnly) => new(
        r.Id,
        r.TenantId,
        r.Enabled,
        r.Trigger.Kind,
        r.Trigger.Filter,
        r.Actions.Select(a => new UiAutomationAction(
            a.DefinitionKey,
            a.AdvanceOnStart,
            JsonSerializer.Serialize(a.StartInput, Json),
            JsonSerializer.Serialize(a.Participants, Json))).ToList(),
        readOnly);

}
