/*
 * An admin page that lists installed plugins, filters them and switches them on or off, with its
 * render tree built by hand rather than from Razor markup. OnInitializedAsync first works out
 * whether the user holds an admin role, then LoadAsync fetches the list into _plugins.
 * BuildRenderTree draws the page title, a bar with status counts and actions, and a body wrapped
 * in an ErrorBoundary. The body shows a loading skeleton, an error card, or a toolbar and table
 * built from Filtered(). The search box and status select write straight into the fields
 * Filtered() reads. OnToggleAsync calls the enable or disable service, then fetches the whole list
 * again.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Components.Pages;

#nullable disable

/// <summary>
/// A comma-separated Roles list lets in a user who holds any one of the named roles, on top of the
/// plain Authorize requirement.
/// </summary>
[Authorize]
[Microsoft.AspNetCore.Components.Route("/admin/plugins")]
[Authorize(Roles = "admin,ValraVan-admin")]
public class Plugins : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private NavigationManager NavManager { get; set; } = default!;
    [Inject] private IUiPluginListService PluginListService { get; set; } = default!;

    /// <summary>
    /// Set by the reference capture in BuildRenderTree so that the Retry button in
    /// RenderErrorContent can call Recover on the boundary.
    /// </summary>
    private ErrorBoundary _errorBoundary;
    /// <summary>
    /// Starts true, so the first render, which happens before the fetch returns, shows the skeleton
    /// instead of an empty table.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shared by load failures, toggle failures and the non-admin guard. While it is non-null,
    /// RenderBody shows only the error card and hides the table.
    /// </summary>
    private string? _error;
    private IReadOnlyList<UiPluginListItem>? _plugins;
    /// <summary>
    /// Holds the Name of the plugin whose toggle request is in flight. Rows are matched by Name, so
    /// every row with that name shows the placeholder.
    /// </summary>
    private string? _togglingPlugin;
    /// <summary>
    /// Only changes how the toggle looks and lets OnToggleAsync refuse early. It is never set back
    /// to true after a failed role lookup.
    /// </summary>
    private bool _isAdmin;
    /// <summary>
    /// Holds an enum member name or "All". Filtered() turns it back into a UiPluginReadinessStatus,
    /// and "All" turns the status filter off.
    /// </summary>
    private string? _statusFilter = "All";
    private string? _search;

    /// <summary>
    /// Sequence numbers are fixed constants that Blazor uses to diff one render against the next.
    /// Each one must stay tied to the same place in the tree, even across branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Plugin Registry")));
        builder.CloseComponent();

        builder.OpenComponent<PageBar>(2);
        builder.AddComponentParameter(3, "Title", "Plugins");
        builder.AddComponentParameter(4, "Crumb", "Administration");
        builder.AddAttribute(5, "Meta", (RenderFragment)RenderMeta);
        builder.AddAttribute(6, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-body");
        builder.OpenComponent<ErrorBoundary>(9);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderBody);
        // The exception is ignored. Any error caught by the boundary renders the same fixed card
        // with its Retry button.
        builder.AddAttribute(11, "ErrorContent", (RenderFragment<Exception>)(_ => RenderErrorContent));
        builder.AddComponentReferenceCapture(12, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing until the list has loaded. With 5 plugins, 3 Ready and 2 Warn, the output
    /// reads "5 installed · 3 ready · 2 warn". The ready count always appears, even at zero, while
    /// warn and blocked appear only when above zero.
    /// </summary>
    private void RenderMeta(RenderTreeBuilder builder)
    {
        if (_plugins == null)
        {
            return;
        }

        builder.OpenElement(0, "span");
        builder.AddContent(1, _plugins.Count);
        builder.AddContent(2, " installed");
        builder.CloseElement();
        builder.AddMarkupContent(3, " <span class=\"muted\">·</span> ");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "ok");
        builder.AddContent(6, CountStatus(UiPluginReadinessStatus.Ready));
        builder.AddContent(7, " ready");
        builder.CloseElement();

        // A plugin whose status is none of the three named values counts toward "installed" but
        // adds no segment.
        var warnCount = CountStatus(UiPluginReadinessStatus.Warn);
        if (warnCount > 0)
        {
            builder.AddMarkupContent(8, "<span class=\"muted\">·</span> ");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "style", "color:var(--warn-text)");
            builder.AddContent(11, warnCount);
            builder.AddContent(12, " warn");
            builder.CloseElement();
        }

        var blockedCount = CountStatus(UiPluginReadinessStatus.Blocked);
        if (blockedCount > 0)
        {
            builder.AddMarkupContent(13, "<span class=\"muted\">·</span> ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "style", "color:var(--danger-text)");
            builder.AddContent(16, blockedCount);
            builder.AddContent(17, " blocked");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders a link to the sandbox page and a Resync button that runs ReloadAsync.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "btn");
        builder.AddAttribute(2, "href", "/admin/plugins/sandbox");
        builder.AddAttribute(3, "title", "Cross-plugin sandbox posture: which plugins resolve via the per-plugin SP, what services are wired, what's blocked.");
        builder.OpenComponent<GfIcon>(4);
        builder.AddComponentParameter(5, "Name", "shield");
        builder.AddComponentParameter(6, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(7, " Sandbox");
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.OpenComponent<GfIcon>(12);
        builder.AddComponentParameter(13, "Name", "refresh");
        builder.AddComponentParameter(14, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(15, " Resync");
        builder.CloseElement();
    }

    /// <summary>
    /// The checks run in order: loading, then error, then no data. Only one of those states is
    /// drawn, and only after all three pass are the toolbar and table built.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.AddMarkupContent(0, "<div class=\"loading-skeleton\" style=\"height:3px;margin-bottom:16px\"></div>");
            return;
        }

        if (_error != null)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "card");
            builder.AddAttribute(3, "style", "padding:14px;color:var(--danger-text)");
            builder.AddContent(4, _error);
            builder.CloseElement();
            return;
        }

        if (_plugins == null)
        {
            return;
        }

        // Toolbar: search, status filter and totals.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row mb-16");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "input-icon");
        builder.AddAttribute(9, "style", "width:300px");
        builder.OpenComponent<GfIcon>(10);
        builder.AddComponentParameter(11, "Name", "search");
        builder.AddComponentParameter(12, "Size", 13);
        builder.CloseComponent();
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "class", "input");
        builder.AddAttribute(15, "placeholder", "Search plugins, operations, keys…");
        builder.AddAttribute(16, "value", BindConverter.FormatValue(_search));
        // The binder writes each keystroke into _search. The event then triggers a re-render, and
        // Filtered() applies the new text without any extra call.
        builder.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value, _search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "class", "input select w-160");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_statusFilter));
        // Runs on change, not on input, so the status filter updates when the user picks a
        // different option.
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => _statusFilter = value, _statusFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(22, "option");
        builder.AddAttribute(23, "value", "All");
        builder.AddContent(24, "Status: All");
        builder.CloseElement();
        builder.OpenElement(25, "option");
        builder.AddAttribute(26, "value", "Ready");
        builder.AddContent(27, "Status: Ready");
        builder.CloseElement();
        builder.OpenElement(28, "option");
        builder.AddAttribute(29, "value", "Warn");
        builder.AddContent(30, "Status: Warn");
        builder.CloseElement();
        builder.OpenElement(31, "option");
        builder.AddAttribute(32, "value", "Blocked");
        builder.AddContent(33, "Status: Blocked");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(34, "<div class=\"spacer\"></div>");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "mono dim fs-11");
        // Both totals are taken over all loaded plugins, not the filtered set. Here the operation
        // count is the sum of every plugin's OperationCategories count.
        builder.AddContent(37, _plugins.Sum(item => item.OperationCategories.Count));
        builder.AddContent(38, " operations · ");
        builder.AddContent(39, _plugins.Count(item => item.IsEnabled));
        builder.AddContent(40, " enabled");
        builder.CloseElement();
        builder.CloseElement();

        // Plugin table.
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "card");
        builder.AddAttribute(43, "style", "padding:0;overflow:hidden");
        builder.AddMarkupContent(44,
            "<div class=\"plugin-row\" style=\"background:var(--surface-2);font-size:10.5px;font-weight:600;text-transform:uppercase;letter-spacing:0.08em;color:var(--text-3);padding-top:8px;padding-bottom:8px\">" +
            "<div>Plugin</div> <div>Operations</div> <div>Status</div> <div>Enabled</div> <div></div></div>");

        // Filtered() is lazy, so the search and status predicates run here, while the rows are
        // enumerated.
        foreach (var plugin in Filtered())
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "plugin-row");

            // Name, version, type and key.
            builder.OpenElement(47, "div");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "plugin-name");
            builder.AddContent(50, plugin.Name);
            builder.CloseElement();
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "row");
            builder.AddAttribute(53, "style", "gap:6px;margin-top:3px");
            builder.OpenElement(54, "span");
            builder.AddAttribute(55, "class", "plugin-version");
            builder.AddContent(56, "v");
            builder.AddContent(57, plugin.Version);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(plugin.Type))
            {
                builder.OpenElement(58, "span");
                builder.AddAttribute(59, "class", "tag");
                builder.AddContent(60, plugin.Type);
                builder.CloseElement();
            }
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "plugin-key");
            builder.AddAttribute(63, "style", "margin-left:auto");
            builder.AddContent(64, "key: ");
            builder.AddContent(65, plugin.Key);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Operations (first twelve, then a remainder count).
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "op-grid");
            if (plugin.OperationCategories.Count == 0)
            {
                builder.AddMarkupContent(68, "<span class=\"muted fs-11\">no operations</span>");
            }
            else
            {
                // Shows at most twelve chips. With 15 operations, 12 chips appear and the block at
                // 261 adds "+3".
                foreach (var operation in plugin.OperationCategories.Take(12))
                {
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "chip line");
                    builder.AddContent(71, operation);
                    builder.CloseElement();
                }
                if (plugin.OperationCategories.Count > 12)
                {
                    builder.OpenElement(72, "span");
                    builder.AddAttribute(73, "class", "muted fs-11");
                    builder.AddContent(74, "+");
                    builder.AddContent(75, plugin.OperationCategories.Count - 12);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // Readiness status.
            var status = plugin.Readiness.Status;
            builder.OpenElement(76, "div");
            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "chip " + StatusCls(status));
            // The tooltip lists each readiness issue on its own line, or a fixed message when
            // there are no issues.
            builder.AddAttribute(79, "title", plugin.Readiness.Issues.Count == 0
                ? "All preconditions met"
                : string.Join("\n", plugin.Readiness.Issues));
            builder.OpenComponent<GfIcon>(80);
            builder.AddComponentParameter(81, "Name", StatusIcon(status));
            builder.AddComponentParameter(82, "Size", 10);
            builder.CloseComponent();
            builder.AddContent(83, " ");
            builder.AddContent(84, StatusLabel(status));
            builder.CloseElement();
            builder.CloseElement();

            // Enable / disable toggle.
            builder.OpenElement(85, "div");
            if (_togglingPlugin == plugin.Name)
            {
                builder.AddMarkupContent(86, "<span class=\"mono muted fs-10\">…</span>");
            }
            else
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "toggle " + (plugin.IsEnabled ? "on" : ""));
                // Non-admins still get a clickable toggle, only dimmed. The click reaches
                // OnToggleAsync, which rejects it there.
                builder.AddAttribute(89, "style", _isAdmin ? "" : "opacity:.55");
                builder.AddAttribute(90, "title", _isAdmin ? "Toggle plugin" : "Admins only");
                // The foreach variable is fresh on each pass, so each row's lambda toggles its own
                // plugin, not the last one in the loop.
                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleAsync(plugin)));
                builder.CloseElement();
            }
            builder.CloseElement();

            // Configure link.
            builder.OpenElement(92, "div");
            builder.OpenElement(93, "a");
            builder.AddAttribute(94, "class", "btn btn-sm");
            // The configure page is addressed by the plugin's Key, not by the Name used for
            // toggling.
            builder.AddAttribute(95, "href", "/admin/plugins/" + plugin.Key);
            builder.AddContent(96, "Configure ");
            builder.OpenComponent<GfIcon>(97);
            builder.AddComponentParameter(98, "Name", "chevR");
            builder.AddComponentParameter(99, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Filtered() runs a second time to decide on the empty state. The message sits inside the
        // card, below the header row.
        if (!Filtered().Any())
        {
            builder.OpenComponent<GfEmptyState>(100);
            builder.AddComponentParameter(101, "Icon", "plug");
            builder.AddComponentParameter(102, "Message", "No plugins match the current filter.");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Recover resets the boundary so that it renders RenderBody again on the next render.
    /// </summary>
    private void RenderErrorContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "padding:14px;margin-top:8px;color:var(--danger-text)");
        builder.AddContent(3, "An error occurred loading this page. ");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "btn btn-sm");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
        builder.AddContent(7, "Retry");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var auth = await AuthStateProvider.GetAuthenticationStateAsync();
            var user = auth.User;
            // The null-conditional calls leave _isAdmin false when there is no user. Holding
            // either role name is enough.
            _isAdmin = user?.IsInRole("admin") == true || user?.IsInRole("ValraVan-admin") == true;
        }
        catch { /* UX only — server enforces regardless. */ }

        await LoadAsync();
    }

    /// <summary>
    /// Clearing _error and setting _loading makes the body show the skeleton while the fetch is
    /// awaited. This is also the only way, besides the initial load, to clear an error left by a
    /// toggle.
    /// </summary>
    private async Task ReloadAsync()
    {
        _loading = true;
        _error = null;
        await LoadAsync();
    }

    /// <summary>
    /// On failure _plugins keeps whatever it held before, but the error card hides it. The finally
    /// block clears _loading whether or not the fetch succeeds. No cancellation is passed, so the
    /// fetch runs to completion even if the user leaves the page.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _plugins = await PluginListService.GetAllAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _error = $"Exception: {ex.Message}";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Search and status conditions combine with AND. The search text is trimmed and matched
    /// case-insensitively against Name, Key or any operation category. For example, " mail "
    /// becomes "mail", which matches a category named "SendEmail". Null names and keys simply don't
    /// match.
    /// </summary>
    private IEnumerable<UiPluginListItem> Filtered()
    {
        IEnumerable<UiPluginListItem> plugins = _plugins ?? Enumerable.Empty<UiPluginListItem>();
        if (!string.IsNullOrWhiteSpace(_search))
        {
            var q = _search.Trim();
            plugins = plugins.Where(p =>
                (p.Name?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.Key?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                p.OperationCategories.Any(op => op.Contains(q, StringComparison.OrdinalIgnoreCase)));
        }
        // A value that Enum.TryParse can't read leaves the status filter off, so every status
        // passes.
        if (_statusFilter != "All" && Enum.TryParse<UiPluginReadinessStatus>(_statusFilter, out var s))
        {
            plugins = plugins.Where(p => p.Readiness.Status == s);
        }
        return plugins;
    }

    /// <summary>
    /// Returns 0 before the list has loaded, so RenderMeta needs no null check of its own for the
    /// counts.
    /// </summary>
    private int CountStatus(UiPluginReadinessStatus s) =>
        _plugins?.Count(p => p.Readiness.Status == s) ?? 0;

    /// <summary>
    /// Maps a status to the chip's colour class. Any other value gives an empty string, leaving
    /// just the "chip " class.
    /// </summary>
    private static string StatusCls(UiPluginReadinessStatus s) => s switch
    {
        UiPluginReadinessStatus.Ready => "success",
        UiPluginReadinessStatus.Warn => "warn",
        UiPluginReadinessStatus.Blocked => "danger",
        _ => ""
    };

    /// <summary>
    /// Picks the icon shown beside the status label, falling back to "bolt" for any unlisted value.
    /// </summary>
    private static string StatusIcon(UiPluginReadinessStatus s) => s switch
    {
        UiPluginReadinessStatus.Ready => "check",
        UiPluginReadinessStatus.Warn => "alert",
        UiPluginReadinessStatus.Blocked => "x",
        _ => "bolt"
    };

    /// <summary>
    /// Gives the lowercase text shown in the chip, or "unknown" for a value outside the three named
    /// states.
    /// </summary>
    private static string StatusLabel(UiPluginReadinessStatus s) => s switch
    {
        UiPluginReadinessStatus.Ready => "ready",
        UiPluginReadinessStatus.Warn => "warn",
        UiPluginReadinessStatus.Blocked => "blocked",
        _ => "unknown"
    };

    /// <summary>
    /// Enables or disables the given plugin and reloads the list afterwards.
    /// </summary>
    private async Task OnToggleAsync(UiPluginListItem plugin)
    {
        // A non-admin click only sets an error message. Because RenderBody shows errors in place
        // of the table, the list stays hidden until Resync.
        if (!_isAdmin)
        {
            _error = "Only platform administrators can enable or disable plugins.";
            return;
        }
        // Set before the first await so that the render Blazor does while the request is pending
        // shows the placeholder for this row.
        _togglingPlugin = plugin.Name;
        _error = null;
        // The direction comes from the row's loaded state. If the list is stale, the toggle may
        // repeat the state the server already has.
        var enable = !plugin.IsEnabled;
        try
        {
            var ok = enable
                ? await PluginListService.EnablePluginAsync(plugin.Name)
                : await PluginListService.DisablePluginAsync(plugin.Name);
            // A false result records an error but still falls through to the refetch. The list is
            // refreshed even though the error card will hide it.
            if (!ok)
            {
                _error = $"Failed to {(enable ? "enable" : "disable")} plugin '{plugin.Name}'.";
            }
            // The list is fetched again instead of flipping IsEnabled locally, so the table
            // reflects the server's state after the change.
            _plugins = await PluginListService.GetAllAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any exception from the toggle or the refetch leaves the previous list in place and
            // shows the message instead.
            _error = $"Exception: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so that the row's toggle comes back after success, refusal or
            // exception alike.
            _togglingPlugin = null;
        }
    }
}
