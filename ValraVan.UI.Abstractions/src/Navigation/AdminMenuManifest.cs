/*
 * Builds the admin navigation menu from one fixed, ordered list of entries, each with a label,
 * route, icon and optional group and description. At type initialization, BuildGrouped walks that
 * list once and folds each run of adjacent entries sharing a group into a MenuGroup, taking the
 * group's icon from a lookup table. Entries with no group each become their own nameless
 * single-item MenuGroup. Both Entries and Grouped are computed once and shared for the life of the
 * process.
 */
namespace ValraVan.UI.Abstractions.Navigation;

public static class AdminMenuManifest
{
    /// <summary>
    /// A null Group marks an entry that is shown on its own rather than under a group heading.
    /// </summary>
    public sealed record Entry(
        string Label,
        string Route,
        string Icon,
        string? Group = null,
        string? Description = null);

    /// <summary>
    /// Name and Icon are both null for the single-entry wrapper around an ungrouped entry.
    /// </summary>
    public sealed record MenuGroup(
        string? Name,
        string? Icon,
        IReadOnlyList<Entry> Items);

    /// <summary>
    /// Grouping goes only by adjacency, so an entry must sit next to the others of its group, or it
    /// opens a second group of the same name. As ordered here, the list yields six MenuGroups:
    /// Plugins (3), Workflow (6), Governance (6), Ops (5), then Members and Settings as nameless
    /// singletons.
    /// </summary>
    public static readonly IReadOnlyList<Entry> Entries =
    [
        new("Catalog",              "/admin/plugins",                                     "plug",        Group: "Plugins",    Description: "Loaded plugins, their config, health and operations."),
        new("Sandbox",              "/admin/plugins/sandbox",                              "shield",      Group: "Plugins",    Description: "Try plugin operations against rate limits and scopes."),
        new("Review",               "/admin/plugins/review",                               "check",       Group: "Plugins",    Description: "Approve or reject agent-scaffolded plugin drafts."),
        new("Lifecycle Failures",   "/admin/workflow/lifecycle-failures",                  "alert",       Group: "Workflow",   Description: "Backflow failures from lifecycle transitions."),
        new("Lifecycle Schemes",    "/admin/workflow/lifecycle-schemes",                   "flow",        Group: "Workflow",   Description: "Status machines entities move through, per scheme."),
        new("Definitions",              "/admin/workflow/definitions",                         "flow",        Group: "Workflow",   Description: "Native statechart processes (gateways, effect chains) — view and retire."),
        new("Automation Rules",     "/admin/workflow/automation-rules",                    "bolt",        Group: "Workflow",   Description: "When an event matches, start a workflow — rules are content, not code."),
        new("Instances",            "/admin/workflow/instances",                            "flow",        Group: "Workflow",   Description: "Running process instances — where each one's tokens sit, and what is waiting."),
        new("Versioning Policies",  "/admin/workflow/versioning-policies",                "bolt",        Group: "Workflow",   Description: "How inbox activity bumps unit-of-work versions."),
        new("Inbox Rules",          "/admin/inbox-rules",                                 "inbox",       Group: "Governance", Description: "Tenant-wide rules that link, title and route inbox items."),
        new("Event Types",          "/admin/event-types",                                 "filter",      Group: "Governance", Description: "Observed event content-types and their handling."),
        new("Consent Rules",        "/admin/consent",                                     "shield",      Group: "Governance", Description: "Per-operation consent levels: allow, OTP, ask, block."),
        new("Validation Rules",     "/admin/validation",                                  "check",       Group: "Governance", Description: "Governed data-validation rules: warn, dry-run, block."),
        new("Taxonomy",             "/admin/taxonomy",                                    "taxonomy",    Group: "Governance", Description: "Cross-plugin term mappings declared by manifests."),
        new("Audit",                "/admin/audit",                                       "audit",       Group: "Governance", Description: "Who did what, when — the tenant audit trail."),
        new("Sagas",                "/admin/sagas",                                       "saga",        Group: "Ops",        Description: "Multi-step operation runs; build, inspect, cancel."),
        new("Source Replay",        "/admin/replay",                                      "replay",      Group: "Ops",        Description: "Re-deliver archived source events through the pipeline."),
        new("Diagnostics",          "/admin/diagnostics",                                 "diagnostics", Group: "Ops",        Description: "Health, resources, storage and performance views."),
        new("Fleet",                "/admin/fleet",                                       "agent",       Group: "Ops",        Description: "Bridges and agent infrastructure; tenant kill-switch."),
        new("Triage Model",         "/admin/ops/triage",                                  "bolt",        Group: "Ops",        Description: "How heartbeat events are classified — model, driver, agents."),
        new("Members",              "/admin/members",                                     "user",        Group: null,        Description: "Invite, manage and remove tenant members."),
        new("Settings",             "/admin/settings",                                    "settings",    Group: null,        Description: "Tenant-level configuration and preferences."),
    ];

    /// <summary>
    /// Looked up by exact group name; a group missing from this table gets a null icon rather than
    /// an error.
    /// </summary>
    private static readonly Dictionary<string, string> GroupIcons = new()
    {
        ["Plugins"]    = "plug",
        ["Workflow"]   = "flow",
        ["Governance"] = "shield",
        ["Ops"]        = "diagnostics",
    };

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below Entries and
    /// GroupIcons; placed above them, BuildGrouped would read null fields.
    /// </summary>
    public static readonly IReadOnlyList<MenuGroup> Grouped = BuildGrouped();

    private static List<MenuGroup> BuildGrouped()
    {
        var result = new List<MenuGroup>();
        // The counter is advanced inside the body: by one for an ungrouped entry, or past a whole
        // run for a grouped one.
        for (var i = 0; i < Entries.Count;)
        {
            var e = Entries[i];
            // Ungrouped entries are never merged, even when two of them are adjacent.
            if (e.Group is null)
            {
                result.Add(new MenuGroup(null, null, new[] { e }));
                i++;
                continue;
            }
            var items = new List<Entry>();
            var group = e.Group;
            // The first pass always matches entry i itself, so every run holds at least one item
            // and the outer loop always makes progress.
            while (i < Entries.Count && Entries[i].Group == group)
            {
                items.Add(Entries[i]);
                i++;
            }
            // When the lookup fails, TryGetValue sets icon to null and the group is still added.
            GroupIcons.TryGetValue(group, out var icon);
            result.Add(new MenuGroup(group, icon, items));
        }
        return result;
    }
}
