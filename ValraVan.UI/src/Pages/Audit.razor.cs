/*
 * Renders an admin-only audit log page as a Blazor component, building its markup by hand through
 * a RenderTreeBuilder instead of a Razor template. On first load it asks the injected audit
 * service for the latest 100 events. The filter bar writes its inputs into private fields, and
 * those fields only reach the service when Filter is clicked or Enter is pressed in the search
 * box. Loading, refresh and filtering all share the same fields: _loading, _error and
 * _auditEvents. Each change to them is picked up on the next render of the page body, the table
 * and the row count.
 */
using System.Globalization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages
{
    /// <summary>
    /// Both attributes must pass, so the user has to be authenticated and also hold at least one of
    /// the two comma-separated roles.
    /// </summary>
    [Authorize]
    [Authorize(Roles = "admin,ValraVan-admin")]
    [Route("/admin/audit")]
    public class Audit : ComponentBase
    {
        /// <summary>
        /// Supplied by dependency injection before OnInitializedAsync runs, which is why the
        /// null-forgiving default is never dereferenced.
        /// </summary>
        [Inject] private IUiAuditService AuditService { get; set; } = default!;

        /// <summary>
        /// Filled by the component reference capture in BuildRenderTree, so the Retry button in the
        /// error content can call Recover on it.
        /// </summary>
        private ErrorBoundary? _errorBoundary;
        private string _searchText = "";
        /// <summary>
        /// Null stands for "All actions". It is also what the select binder yields for the
        /// empty-valued first option.
        /// </summary>
        private UiAuditAction? _selectedAction;
        /// <summary>
        /// Evaluated once, when the component is constructed, in server-local time, so the default
        /// range covers the last seven days up to that moment.
        /// </summary>
        private DateTime? _startDate = DateTime.Now.AddDays(-7);
        private DateTime? _endDate = DateTime.Now;
        /// <summary>
        /// Starts true so the first render, before the initial load finishes, shows the skeleton
        /// bar instead of the empty-state row.
        /// </summary>
        private bool _loading = true;
        private string? _error;
        /// <summary>
        /// Starts as an empty array rather than null so Count and foreach in RenderTable work
        /// before any load completes.
        /// </summary>
        private IReadOnlyList<UiAuditEvent> _auditEvents = Array.Empty<UiAuditEvent>();

        // Export honours the active action filter. The endpoint caps output at
        // 10k rows.
        private string ExportHref
        {
            get
            {
                // Only the action filter is carried over. Search text and dates are not added to
                // the query string.
                var href = "/api/audit/export?format=csv";
                // The enum value is interpolated by its member name, so selecting member X yields
                // "/api/audit/export?format=csv&action=X".
                if (_selectedAction is { } a) href += $"&action={a}";
                return href;
            }
        }

        /// <summary>
        /// The page title goes outside the error boundary and the whole page body inside it, so a
        /// render exception in the body swaps in RenderErrorContent while the title stays.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Audit Log")));
            builder.CloseComponent();

            builder.OpenComponent<ErrorBoundary>(2);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderPage);
            // The exception argument is ignored, and every error shows the same card with a Retry
            // button.
            builder.AddAttribute(4, "ErrorContent", (RenderFragment<Exception>)(ex => RenderErrorContent));
            builder.AddComponentReferenceCapture(5, value => _errorBoundary = (ErrorBoundary)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// The filter bar and the table are each wrapped in a region, so their helpers can restart
        /// sequence numbers at 0 without colliding with this method's own numbering.
        /// </summary>
        private void RenderPage(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageBar>(0);
            builder.AddComponentParameter(1, "Title", "Audit");
            builder.AddComponentParameter(2, "Crumb", "Administration");
            builder.AddAttribute(3, "Meta", (RenderFragment)(meta =>
                meta.AddMarkupContent(0, "<span>Read-only event log — every dispatch, decision, and access is recorded.</span>")));
            builder.AddAttribute(4, "Actions", (RenderFragment)RenderActions);
            builder.CloseComponent();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "page-body");

            builder.OpenRegion(7);
            RenderFilterBar(builder);
            builder.CloseRegion();

            // The skeleton bar is drawn above the table, not in place of it, so rows from the
            // previous load stay visible during a reload.
            if (_loading)
                builder.AddMarkupContent(8, "<div class=\"loading-skeleton\" style=\"height:3px;margin-bottom:8px\"></div>");

            if (_error != null)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "card");
                builder.AddAttribute(11, "style", "padding:14px;margin-bottom:16px;color:var(--danger-text)");
                builder.AddContent(12, _error);
                builder.CloseElement();
            }

            builder.OpenRegion(13);
            RenderTable(builder);
            builder.CloseRegion();

            builder.CloseElement();
        }

        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "class", "btn");
            builder.AddAttribute(2, "href", ExportHref);
            builder.AddAttribute(3, "target", "_blank");
            builder.AddAttribute(4, "title", "Download the durable audit trail (current action filter applied; 10k row cap)");
            RenderIcon(builder, 5, "external");
            builder.AddContent(6, " Export CSV");
            builder.CloseElement();

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "btn");
            // Refresh reloads the latest 100 events through LoadRecentEvents and does not re-run
            // ApplyFilters. The filter fields keep their values but are not applied to the result.
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRecentEvents));
            RenderIcon(builder, 10, "refresh");
            builder.AddContent(11, " Refresh");
            builder.CloseElement();
        }

        /// <summary>
        /// Inputs only update fields here, and nothing is queried until ApplyFilters runs from the
        /// Filter button or the Enter key.
        /// </summary>
        private void RenderFilterBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:12px;margin-bottom:16px;display:grid;grid-template-columns:1fr 190px 150px 150px auto;gap:8px");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "input-icon");
            RenderIcon(builder, 5, "search");
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "class", "input");
            builder.AddAttribute(8, "placeholder", "Search by actor ID…");
            // _searchText is updated by the oninput binder on every keystroke, so when Enter
            // arrives it already holds the typed text.
            builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
            builder.AddAttribute(10, "value", BindConverter.FormatValue(_searchText));
            builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, value => _searchText = value, _searchText));
            // Marks "value" as written by the binder, so the renderer treats the browser-side
            // value as current and does not overwrite what the user is typing.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "select");
            builder.AddAttribute(13, "class", "input select");
            builder.AddAttribute(14, "value", BindConverter.FormatValue(_selectedAction));
            builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder<UiAuditAction?>(this, value => _selectedAction = value, _selectedAction));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(16, "option");
            // This first option carries an empty value, which the nullable-enum binder converts to
            // null, clearing the action filter.
            builder.AddAttribute(17, "value");
            builder.AddContent(18, "All actions");
            builder.CloseElement();
            // One option is rendered per UiAuditAction member, using the member name both as the
            // option value and as its text.
            foreach (var action in Enum.GetValues<UiAuditAction>())
            {
                builder.OpenElement(19, "option");
                builder.AddAttribute(20, "value", action);
                builder.AddContent(21, action);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Each call gets its own region sequence (22 and 23), so the two date inputs can reuse
            // the same inner sequence numbers.
            RenderDateInput(builder, 22, _startDate, value => _startDate = value);
            RenderDateInput(builder, 23, _endDate, value => _endDate = value);

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn accent");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFilters));
            RenderIcon(builder, 27, "filter");
            builder.AddContent(28, " Filter");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderDateInput(RenderTreeBuilder builder, int sequence, DateTime? value, Action<DateTime?> setter)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "class", "input");
            builder.AddAttribute(2, "type", "date");
            // HTML date inputs exchange values as yyyy-MM-dd. The invariant culture keeps both
            // formatting and parsing independent of the server culture.
            builder.AddAttribute(3, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// The empty-state row and the event rows are alternatives in practice, because the empty
        /// state only appears when there are no events at all.
        /// </summary>
        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card p-0");

            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "class", "table");
            builder.AddMarkupContent(4,
                "<thead><tr><th class=\"w-160\">Timestamp</th>" +
                "<th class=\"w-160\">Action</th>" +
                "<th>Actor</th>" +
                "<th style=\"width:200px\">Resource</th>" +
                "<th class=\"w-120\">Outcome</th></tr></thead>");

            builder.OpenElement(5, "tbody");
            // Requiring !_loading stops "No audit events found" from flashing while the first load
            // or a reload is still running.
            if (_auditEvents.Count == 0 && !_loading)
            {
                builder.OpenElement(6, "tr");
                builder.OpenElement(7, "td");
                builder.AddAttribute(8, "colspan", "5");
                builder.OpenComponent<GfEmptyState>(9);
                builder.AddComponentParameter(10, "Icon", "audit");
                builder.AddComponentParameter(11, "Message", "No audit events found for the selected filters.");
                builder.AddComponentParameter(12, "Style", "padding:32px");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var e in _auditEvents)
            {
                // Every row uses the same region sequence, and with no key set, rows are matched
                // to the previous render by position.
                builder.OpenRegion(13);
                RenderRow(builder, e);
                builder.CloseRegion();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", "padding:8px 14px;border-top:1px solid var(--border);background:var(--surface-2)");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "mono dim fs-11");
            builder.AddContent(18, _auditEvents.Count);
            builder.AddContent(19, " event");
            // Pluralises the count, so 1 gives "1 event" while 0 or 3 give "0 events" and "3
            // events".
            builder.AddContent(20, _auditEvents.Count == 1 ? "" : "s");
            // This text is fixed and does not change with the count or the filters in use.
            builder.AddContent(21, " · most recent 100");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private static void RenderRow(RenderTreeBuilder builder, UiAuditEvent e)
        {
            builder.OpenElement(0, "tr");

            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "class", "mono");
            builder.AddAttribute(3, "style", "color:var(--text-2)");
            // The timestamp is printed as stored, in 24-hour form, with no time zone conversion in
            // this method.
            builder.AddContent(4, e.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.CloseElement();

            builder.OpenElement(5, "td");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "chip " + ActionChip(e.Action));
            builder.AddContent(8, e.Action);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "td");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "mono");
            builder.AddAttribute(12, "style", "font-size:11.5px");
            builder.AddContent(13, e.ActorId);
            builder.CloseElement();
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "muted mono");
            builder.AddAttribute(16, "style", "font-size:10.5px");
            builder.AddContent(17, e.ActorType);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "td");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "mono");
            builder.AddAttribute(21, "style", "font-size:11.5px");
            builder.AddContent(22, e.ResourceType);
            builder.CloseElement();
            // The second line under the resource type is omitted when the resource id is null or
            // empty.
            if (!string.IsNullOrEmpty(e.ResourceId))
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "muted mono");
                builder.AddAttribute(25, "style", "font-size:10.5px");
                builder.AddContent(26, e.ResourceId);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "chip " + OutcomeChip(e.Outcome));
            builder.AddContent(30, e.Outcome);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderErrorContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:14px;margin:16px;color:var(--danger-text)");
            builder.AddContent(3, " An error occurred loading this page. ");
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "btn btn-sm");
            // Recover resets the boundary so it tries to render RenderPage again.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
            builder.AddContent(7, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wrapped in a region so callers can place an icon at any sequence number. All icons are
        /// drawn at size 13.
        /// </summary>
        private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<GfIcon>(0);
            builder.AddComponentParameter(1, "Name", name);
            builder.AddComponentParameter(2, "Size", 13);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Errors are caught inside LoadRecentEvents, so a failed initial load shows the inline
        /// error card rather than reaching the error boundary.
        /// </summary>
        protected override async Task OnInitializedAsync() => await LoadRecentEvents();

        private async Task LoadRecentEvents()
        {
            // Both flags are set before the await, so the render Blazor performs when the handler
            // yields already shows the skeleton and hides any earlier error.
            _loading = true;
            _error = null;
            try
            {
                _auditEvents = await AuditService.GetRecentAsync(100);
            }
            catch (Exception ex)
            {
                _error = $"Failed to load audit events: {ex.Message}";
            }
            finally
            {
                // Runs on both success and failure, so the skeleton never stays on after a
                // completed call. A failed call leaves the earlier _auditEvents in place.
                _loading = false;
            }
        }

        /// <summary>
        /// Chooses one of three queries, by search text, by action, or the latest 100 filtered
        /// locally, and applies the date range to whichever runs.
        /// </summary>
        private async Task ApplyFilters()
        {
            _loading = true;
            _error = null;
            try
            {
                // Date inputs give midnight values with unspecified kind, which ToUniversalTime
                // treats as local time before converting.
                var start = _startDate?.ToUniversalTime();
                // The end day's date is moved to the next midnight and used as an exclusive bound,
                // so picking the same day for start and end covers that whole day.
                var end = _endDate?.Date.AddDays(1).ToUniversalTime(); // inclusive end-day

                // Actor search takes precedence. When search text is present, the action dropdown
                // is not used. The date range reaches the service through the actor or action
                // branches; the final branch keeps those of the latest 100 that fall in the range.
                if (!string.IsNullOrWhiteSpace(_searchText))
                    _auditEvents = await AuditService.GetByActorAsync(_searchText.Trim(), start, end, 100);
                else if (_selectedAction.HasValue)
                    _auditEvents = await AuditService.GetByActionAsync(_selectedAction.Value, start, end, 100);
                else
                    _auditEvents = (await AuditService.GetRecentAsync(100))
                        .Where(e => (start is null || e.Timestamp >= start) && (end is null || e.Timestamp < end)).ToList();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown. As in LoadRecentEvents, the previous result
                // list is kept when a query fails.
                _error = $"Failed to load audit events: {ex.Message}";
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Only the Enter key starts filtering, and every other key is left to the input binder.
        /// </summary>
        private async Task OnSearchKeyDown(KeyboardEventArgs e)
        {
            // The comparison is against the key name reported by the browser, which for the Return
            // key is "Enter".
            if (e.Key == "Enter")
                await ApplyFilters();
        }

        /// <summary>
        /// Maps known action names to chip colour classes. Any other name gives an empty string,
        /// leaving just the plain "chip " class.
        /// </summary>
        private static string ActionChip(string action) => action switch
        {
            "ToolInvocation" or "PluginExecution" => "accent",
            "UnauthorizedAccess" => "danger",
            "Create" or "Update" or "Delete" => "warn",
            "Login" or "Logout" or "Search" => "info",
            _ => ""
        };

        /// <summary>
        /// Maps outcome names to chip colour classes, with "Failure" and "Denied" sharing the
        /// danger style. Unknown outcomes get no extra class.
        /// </summary>
        private static string OutcomeChip(string outcome) => outcome switch
        {
            "Success" => "success",
            "Failure" or "Denied" => "danger",
            "RateLimited" or "ValidationFailed" => "warn",
            "InProgress" => "info",
            _ => ""
        };
    }
}
