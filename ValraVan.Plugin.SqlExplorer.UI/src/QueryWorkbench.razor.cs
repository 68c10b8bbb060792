/*
 * A Blazor page with server interactivity lets a signed-in user pick a stored connection, type
 * SQL, and run it or request its plan through the "sql-explorer" plugin, then shows the returned
 * rows with the elapsed time. On initialization it resolves a scope, loads the connection names,
 * preselects one from the page URL's query string and loads the saved queries; later plugin calls
 * reuse that scope and return early without it. Run and Explain both go through ExecuteAsync,
 * which prefers the captured consent gate and otherwise calls the data service; both paths, and
 * the gate's own retry callback, end in ApplyQueryResult. A panel saves the current SQL with a
 * context and tags, and Load copies a saved entry back into the editor.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using System.Diagnostics;
using System.Security.Claims;
using System.Text.Json;

namespace ValraVan.Plugin.SqlExplorer.UI;

/// <summary>M8.4 — Query workbench: connection picker + SQL editor + Run/Explain.
/// Read-only statements only — validated and row-limited server-side.</summary>
[Authorize]
[Route("/apps/sql-explorer/query")]
[QueryWorkbench.InteractiveServerRenderModeAttribute]
public class QueryWorkbench : ComponentBase
{
    [Inject] private GfToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IIdentityContext Identity { get; set; } = default!;
    [Inject] private IPluginPageDataService DataService { get; set; } = default!;

    /// <summary>
    /// Null until OnInitializedAsync resolves it, and stays null when authentication fails, so
    /// Execute, Save and Load return early and the consent gate is handed an anonymous placeholder
    /// scope.
    /// </summary>
    private UiScopeContext? _scope;
    /// <summary>
    /// Non-empty names from connections_list; also the allow-list that a deep-linked or saved
    /// connection must match before it is assigned to _conn.
    /// </summary>
    private List<string> _connections = new();

    private string _conn = "";
    private string _sql = "";
    /// <summary>
    /// Starts true so a freshly opened page is not dirty; typing and loading a saved query clear
    /// it, and a successful result sets it again.
    /// </summary>
    private bool _ranSinceEdit = true;
    /// <summary>
    /// _busy disables the toolbar buttons and Save while a call is in flight; _explainMode picks
    /// the "Plan" or "Results" label for the last execution.
    /// </summary>
    private bool _busy, _explainMode;
    private string? _error;
    /// <summary>
    /// Null until the first successful result, and the results section renders only once it has a
    /// value.
    /// </summary>
    private long? _duration;
    private IReadOnlyList<Dictionary<string, string>> _rows = Array.Empty<Dictionary<string, string>>();

    // save-to-knowledge panel
    private bool _showSaveBag;
    private string _bagContext = "";
    private string _bagTags = "";
    private List<BagRow> _bags = new();

    /// <summary>
    /// One saved query as shown in the knowledge list; rows whose Id is empty are dropped when the
    /// list is parsed.
    /// </summary>
    private sealed record BagRow(string Id, string Context, string Tags);

    // R008-a — the gate that stops the workbench sending raw SQL without consent (initial run + Explain).
    private ConsentGate? _consentGate;

    /// <summary>
    /// Both a connection and non-blank SQL are required; this gates Run, Explain and Save to
    /// knowledge, plus the early returns in ExecuteAsync and SaveBagAsync.
    /// </summary>
    private bool CanRun => !string.IsNullOrWhiteSpace(_conn) && !string.IsNullOrWhiteSpace(_sql);

    private void MarkEdited() => _ranSinceEdit = false;

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match frames across renders,
    /// which is why the option and table-row numbers repeat on each loop pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Query — SQL Explorer")));
        builder.CloseComponent();

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Query workbench");
        builder.AddComponentParameter(6, "Crumb", "SQL Explorer");
        builder.AddAttribute(7, "Meta", (RenderFragment)(meta => meta.AddMarkupContent(8, "<span>Read queries against a stored connection — validated and row-limited server-side.</span>")));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "page-body");

        if (_error is not null)
        {
            builder.OpenComponent<GfBanner>(12);
            builder.AddComponentParameter(13, "Message", _error);
            // Dismissing the banner only clears the message; no state from the failed call is
            // rolled back.
            builder.AddComponentParameter(14, "OnDismiss", EventCallback.Factory.Create(this, () => { _error = null; }));
            builder.CloseComponent();
        }

        builder.OpenComponent<GfDirtyGuard>(15);
        // Dirty only when there is SQL and it has not been run since the last edit, e.g. after
        // loading a saved query that has not been run yet.
        builder.AddComponentParameter(16, "Dirty", !string.IsNullOrWhiteSpace(_sql) && !_ranSinceEdit);
        builder.AddComponentParameter(17, "Message", "Your SQL hasn't been run — run it or copy it before leaving.");
        builder.CloseComponent();

        // toolbar: connection picker + actions
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "row mb-8");
        builder.AddAttribute(21, "style", "gap:8px;align-items:center;flex-wrap:wrap");
        builder.AddMarkupContent(22, "<span class=\"uppercase-label\">Connection</span>");
        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "class", "input select w-180");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(_conn));
        // Binds on change; SetUpdatesAttributeName keeps the rendered value in step with _conn,
        // and the blank "— pick —" option sets _conn to "", which makes CanRun false.
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => _conn = value, _conn));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(27, "option");
        builder.AddAttribute(28, "value");
        builder.AddMarkupContent(29, "— pick —");
        builder.CloseElement();
        foreach (var name in _connections)
        {
            builder.OpenElement(30, "option");
            builder.AddAttribute(31, "value", name);
            builder.AddContent(32, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(33, "<div class=\"spacer\"></div>");

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "btn accent");
        builder.AddAttribute(36, "disabled", _busy || !CanRun);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
        builder.OpenComponent<GfIcon>(38);
        builder.AddComponentParameter(39, "Name", "play");
        builder.AddComponentParameter(40, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(41, " ");
        builder.AddContent(42, _busy ? "Running…" : "Run");
        builder.CloseElement();

        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "class", "btn");
        builder.AddAttribute(46, "disabled", _busy || !CanRun);
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExplainAsync));
        builder.AddContent(48, "Explain");
        builder.CloseElement();

        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "btn ghost");
        builder.AddAttribute(52, "disabled", _busy || !CanRun);
        // Only toggles the save panel; it is disabled under the same condition as Run, so the
        // panel can only be opened with a connection and SQL present.
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showSaveBag = !_showSaveBag; }));
        builder.OpenComponent<GfIcon>(54);
        builder.AddComponentParameter(55, "Name", "archive");
        builder.AddComponentParameter(56, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(57, " Save to knowledge\r\n        ");
        builder.CloseElement();
        builder.CloseElement();

        // SQL editor
        builder.OpenElement(59, "textarea");
        builder.AddAttribute(60, "class", "input mono");
        builder.AddAttribute(61, "spellcheck", "false");
        builder.AddAttribute(62, "placeholder", "SELECT …");
        builder.AddAttribute(63, "style", "width:100%;min-height:160px;resize:vertical;font-size:12px;line-height:1.5");
        builder.AddAttribute(64, "value", BindConverter.FormatValue(_sql));
        // Binds on every keystroke rather than on change, so each edit immediately re-arms the
        // dirty guard through MarkEdited.
        builder.AddAttribute(65, "oninput", EventCallback.Factory.CreateBinder(this, value => { _sql = value; MarkEdited(); }, _sql));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (_showSaveBag)
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "card mt-8");
            builder.AddAttribute(68, "style", "padding:10px 12px");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "row");
            builder.AddAttribute(71, "style", "gap:8px;align-items:center;flex-wrap:wrap");

            builder.OpenElement(72, "input");
            builder.AddAttribute(73, "class", "input flex-1");
            builder.AddAttribute(74, "placeholder", "What does this query answer? (context — the searchable part)");
            builder.AddAttribute(75, "value", BindConverter.FormatValue(_bagContext));
            builder.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, value => _bagContext = value, _bagContext));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(78, "input");
            builder.AddAttribute(79, "class", "input w-180");
            builder.AddAttribute(80, "placeholder", "tags, comma-separated");
            builder.AddAttribute(81, "value", BindConverter.FormatValue(_bagTags));
            builder.AddAttribute(82, "onchange", EventCallback.Factory.CreateBinder(this, value => _bagTags = value, _bagTags));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "btn accent btn-sm");
            // Only the context is required to save; tags are optional and are sent only when
            // non-blank.
            builder.AddAttribute(86, "disabled", _busy || string.IsNullOrWhiteSpace(_bagContext));
            builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveBagAsync));
            builder.AddContent(88, "Save");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        if (_duration.HasValue)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "row mt-8 mb-4");
            builder.AddAttribute(91, "style", "gap:10px;align-items:center");
            builder.OpenElement(92, "span");
            builder.AddAttribute(93, "class", "uppercase-label");
            builder.AddContent(94, _explainMode ? "Plan" : "Results");
            builder.CloseElement();
            builder.OpenElement(96, "span");
            builder.AddAttribute(97, "class", "muted fs-11");
            // Renders for example "1 row · 42 ms" or "0 rows · 42 ms"; the suffix is empty only
            // when the count is exactly 1.
            builder.AddContent(98, _rows.Count);
            builder.AddContent(99, " row");
            builder.AddContent(100, _rows.Count == 1 ? "" : "s");
            builder.AddMarkupContent(101, " · ");
            builder.AddContent(102, _duration);
            builder.AddContent(103, " ms");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "card p-0");
            builder.AddAttribute(107, "style", "overflow-x:auto;max-height:60vh;overflow-y:auto");
            builder.OpenComponent<SqlResultTable>(108);
            builder.AddComponentParameter(109, "Rows", _rows);
            builder.AddComponentParameter(110, "EmptyMessage", "The statement returned no rows.");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The gate is always rendered so the reference capture below fills _consentGate after the
        // first render, and it receives a placeholder scope while _scope is null.
        builder.OpenComponent<ConsentGate>(111);
        builder.AddComponentParameter(112, "PluginName", "sql-explorer");
        builder.AddComponentParameter(113, "Scope", _scope ?? new UiScopeContext { UserId = "anonymous", TenantId = "" });
        builder.AddComponentParameter(114, "OnActionCompletedWithResult", EventCallback.Factory.Create<PluginPageResult>(this, OnConsentCompleted));
        builder.AddComponentReferenceCapture(115, gate => _consentGate = (ConsentGate)gate);
        builder.CloseComponent();

        if (_bags.Count > 0)
        {
            builder.AddMarkupContent(116, "<div class=\"uppercase-label mt-12 mb-4\">Saved queries (knowledge bags)</div>");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "card p-0");
            builder.AddAttribute(119, "style", "overflow-x:auto");
            builder.OpenElement(120, "table");
            builder.AddAttribute(121, "class", "table");
            builder.AddMarkupContent(122, "<thead><tr><th>Context</th><th>Tags</th><th class=\"w-90\"></th></tr></thead>");
            builder.OpenElement(123, "tbody");
            foreach (var bag in _bags)
            {
                builder.OpenElement(124, "tr");
                builder.OpenElement(125, "td");
                builder.AddAttribute(126, "class", "fs-12");
                builder.AddContent(127, bag.Context);
                builder.CloseElement();
                builder.OpenElement(129, "td");
                builder.AddAttribute(130, "class", "mono fs-11 dim");
                builder.AddContent(131, bag.Tags);
                builder.CloseElement();
                builder.OpenElement(133, "td");
                builder.AddAttribute(134, "class", "ta-r");
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "class", "btn btn-sm ghost");
                // Each row's lambda captures its own bag, so Load fetches that row's Id.
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadBagAsync(bag.Id)));
                builder.AddContent(138, "Load");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Work here runs in order: scope first, then connections, then the deep-link preselection,
    /// then bags; any failure stops the rest.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _scope = await SqlScope.ResolveAsync(Identity, AuthStateProvider);
        // Without a scope neither connections nor bags are loaded and the page shows only the
        // error.
        if (_scope is null) { _error = "Authentication required."; return; }
        try
        {
            var conns = await DataService.ExecuteAsync("sql-explorer", "connections_list", _scope);
            if (!conns.Success) { _error = conns.Error ?? "Load failed."; return; }
            // Keeps the "name" column of each parsed row, skipping rows where it is missing or
            // empty.
            _connections = SqlResultTable.Parse(conns.Data).Select(r => r.GetValueOrDefault("name")).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList();
            // Pre-select from a `?conn=` deep link (Plan P.2.4) when the name is known.
            var conn = QueryHelpers.ParseQuery(new Uri(Nav.Uri).Query);
            if (conn.TryGetValue("conn", out var pre) && _connections.Contains(pre.ToString()))
                _conn = pre.ToString();
            await LoadBagsAsync();
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Run and Explain differ only in the plugin op name and whether the results header reads
    /// "Plan".
    /// </summary>
    private async Task RunAsync() => await ExecuteAsync("query", false);
    private async Task ExplainAsync() => await ExecuteAsync("explain", true);

    // R008-a — sends as a native plugin op ("query"/"explain") through the consent gate when it is
    // available; otherwise straight through the data service.
    private async Task ExecuteAsync(string op, bool explain)
    {
        if (!CanRun || _scope is null) return;
        // Clears the previous error up front; earlier rows stay on screen until a successful
        // result replaces them.
        _busy = true; _error = null; _explainMode = explain;
        // The timing covers the whole round trip, including any time spent in the consent flow.
        var sw = Stopwatch.StartNew();
        try
        {
            var args = new Dictionary<string, string?> { ["connection"] = _conn, ["sql"] = _sql };
            PluginPageResult? result;
            if (_consentGate is not null)
            {
                result = await _consentGate.ExecuteWithConsentAsync(op, args);
                // A null result means consent was not given, so nothing is applied; the finally
                // block still clears _busy.
                if (result is null) return; // no consent
            }
            else
            {
                result = await DataService.ExecuteAsync("sql-explorer", op, _scope, args);
            }
            ApplyQueryResult(result, sw.ElapsedMilliseconds);
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// On failure only _error changes, leaving the previous rows and duration visible; on success
    /// rows, duration and the ran flag are all replaced.
    /// </summary>
    private void ApplyQueryResult(PluginPageResult result, long elapsedMs)
    {
        if (!result.Success) { _error = result.Error ?? "Query failed."; return; }
        _rows = SqlResultTable.Parse(result.Data);
        _duration = elapsedMs;
        _ranSinceEdit = true;
    }

    /// <summary>Receives the result of the consent modal's automatic retry and applies it — so the user
    /// isn't left pressing Run twice after consenting.</summary>
    private void OnConsentCompleted(PluginPageResult result) =>
        InvokeAsync(() => { ApplyQueryResult(result, 0); StateHasChanged(); });

    /// <summary>
    /// Relies on _scope already being resolved, which holds for its callers: initialization after
    /// the scope check and SaveBagAsync after its guard.
    /// </summary>
    private async Task LoadBagsAsync()
    {
        try
        {
            // Any exception is swallowed, so a failed fetch leaves the previous _bags in place.
            var list = await DataService.FetchAsync("sql-explorer", "bag_list", _scope!);
            // Missing context or tags become empty strings, while rows with no id are discarded.
            _bags = SqlResultTable.Parse(list).Select(r => new BagRow(r.GetValueOrDefault("id") ?? "", r.GetValueOrDefault("context") ?? "", r.GetValueOrDefault("tags") ?? "")).Where(b => b.Id.Length > 0).ToList();
        }
        catch { /* bags are optional — the workbench still works without them */ }
    }

    private async Task SaveBagAsync()
    {
        // Saving also requires CanRun, so a query can only be stored when a connection is selected
        // and SQL is present.
        if (_scope is null || !CanRun) return;
        _busy = true;
        try
        {
            // The context the user types is also the entry's name and purpose, which the plugin requires.
            var args = new Dictionary<string, string?> { ["name"] = _bagContext, ["purpose"] = _bagContext, ["sql"] = _sql, ["context"] = _bagContext, ["connection"] = _conn };
            if (!string.IsNullOrWhiteSpace(_bagTags)) args["tags"] = _bagTags;
            var r = await DataService.ExecuteAsync("sql-explorer", "bag_save", _scope, args);
            // After a successful save the panel is closed, its inputs are cleared and the list is
            // reloaded so the new entry appears.
            if (r.Success) { Toasts.Add("Query saved to knowledge.", "success", 4500); _showSaveBag = false; _bagContext = ""; _bagTags = ""; await LoadBagsAsync(); }
            else _error = r.Error ?? "Failed to save.";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task LoadBagAsync(string id)
    {
        if (_scope is null) return;
        try
        {
            var r = await DataService.ExecuteAsync("sql-explorer", "bag_get", _scope, new() { ["id"] = id });
            if (!r.Success) { _error = r.Error ?? "Failed to load saved query."; return; }
            // Missing data leaves the editor, connection and dirty state unchanged.
            if (r.Data is null) return;
            var root = r.Data.RootElement;
            // Only a string "sql" property is applied; the ran flag is cleared so the dirty guard
            // warns until the loaded SQL is run.
            if (root.TryGetProperty("sql", out var sql) && sql.ValueKind == JsonValueKind.String)
            {
                _sql = sql.GetString() ?? _sql;
                _ranSinceEdit = false;
                // The entry's "scope" value is used as the connection name and applied only when
                // it matches a loaded connection; otherwise the current selection is kept.
                if (root.TryGetProperty("scope", out var s) && s.ValueKind == JsonValueKind.String)
                    if (_connections.Contains(s.GetString() ?? "")) _conn = s.GetString();
            }
        }
        catch (Exception ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Supplies the interactive server render mode for the class-level attribute, since
    /// RenderModeAttribute itself is abstract.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
