// Object browser: the object list for the selected connection and object type plus a detail
// pane with columns / indexes / relationships / definition / data preview for the selected
// object. The list comes from the plugin action named after the object type, the detail card
// from the `describe` action; definitions come from `definition`; the data preview reuses the
// shared `query` action with a generated SELECT.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.WebUtilities;

using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;

namespace ValraVan.Plugin.SqlExplorer.UI;

[Authorize]
[Route("/apps/sql-explorer")]
[Route("/apps/sql-explorer/browse")]
public partial class Explorer : ComponentBase, IDisposable
{
    private sealed record ObjRow(string Schema, string Name);

    private UiScopeContext? _scope;

    // Parameter state.
    private string? _conn, _type, _schema, _objName, _db;

    // List pager / search.
    private const int PageSize = 100;
    private string _search = "";
    private int _page;
    private int _total;
    private List<ObjRow> _objects = new();
    private bool _listLoading;
    private string? _listError;
    private string? _listFor;

    // Detail tabs.
    private string _tab = "Columns";
    private bool _tabLoading;
    private string? _error, _tabError;
    private IReadOnlyList<Dictionary<string, string>> _tabRows = System.Array.Empty<Dictionary<string, string>>();
    private string? _definitionText;
    // Last `describe` payload keyed by connection/db/schema/object so switching between the
    // Columns / Indexes / Triggers / Relationships tabs doesn't refetch.
    private JsonDocument? _describeDoc;
    private string? _describeFor;

    [Inject] private NavigationManager              Nav              { get; set; } = default!;
    [Inject] private AuthenticationStateProvider    AuthStateProvider{ get; set; } = default!;
    [Inject] private IIdentityContext               Identity         { get; set; } = default!;
    [Inject] private IPluginPageDataService         DataService      { get; set; } = default!;

    private string TypeLabel => _type switch
    {
        "tables" => "Tables", "views" => "Views", "procedures" => "Procedures", "functions" => "Functions", _ => "Objects",
    };
    /// <summary>
    /// The singular form comes from removing a trailing "s", e.g. "Procedures" becomes "procedure".
    /// </summary>
    private string TypeSingular => TypeLabel.TrimEnd('s').ToLowerInvariant();
    private string TypeIcon => _type switch { "views" => "search", "procedures" => "bolt", "functions" => "flow", _ => "list" };
    private string PageTitleText => _objName ?? _type switch { null => "Object browser", _ => TypeLabel! };

    // The full tab set per object kind; the tab label lowercased is also the lookup key into
    // the describe output.
    private List<string> TabsForType => _type switch
    {
        "tables" => new() { "Columns", "Indexes", "Triggers", "Relationships", "Preview", "Definition" },
        "views" => new() { "Columns", "Preview", "Definition" },
        _ => new() { "Definition" },
    };

    protected override void OnInitialized() =>
        Nav.LocationChanged += OnLocationChanged;

    protected override async Task OnParametersSetAsync()
    {
        // The scope is resolved once per component instance and then reused on every parameter or
        // location change.
        _scope ??= await SqlScope.ResolveAsync(Identity, AuthStateProvider);
        if (_scope is null) { _error = "Authentication required."; return; }

        var q = QueryHelpers.ParseQuery(new Uri(Nav.Uri).Query);
        _conn     = q.TryGetValue("conn", out var c) ? c.ToString() : null;
        _type     = q.TryGetValue("type", out var t) ? t.ToString() : null;
        _schema   = q.TryGetValue("schema", out var s) && !string.IsNullOrEmpty(s) ? s.ToString() : null;
        _objName  = q.TryGetValue("name", out var o) ? o.ToString() : null;
        _db       = q.TryGetValue("db", out var d) && !string.IsNullOrEmpty(d) ? d.ToString() : null;

        // Re-load the object list when conn/type/db changes (e.g. switching the sidebar tree
        // between Tables ↔ Procedures ↔ Functions or opening a different connection).
        var listKey = $"{_conn}|{_type}|{_db}";
        // The search text and the page are reset only when the connection, type or database
        // changes. Selecting an object keeps the current list position.
        if (listKey != _listFor)
        {
            _listFor = listKey;
            _search = "";
            _page = 0;
            await LoadListAsync();
        }

        // Re-load the detail tab only when the selected object changes.
        var rowKey = $"{listKey}|{_schema}|{_objName}";
        // The detail reloads only when the selection key changes. Returning to the list clears the
        // name without loading anything, and the first tab of the type is shown again on every new
        // selection.
        if (rowKey != _loadedFor)
        {
            _loadedFor = rowKey;
            if (_objName is not null)
            {
                _tab = TabsForType[0];
                await LoadTabAsync();
            }
        }
    }

    /// <summary>
    /// Navigation within the page does not recreate the component, so query-string changes are
    /// re-read here. InvokeAsync keeps the work on the renderer's synchronization context.
    /// </summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) =>
        InvokeAsync(async () => { await OnParametersSetAsync(); StateHasChanged(); });

    public void Dispose()
    {
        // Unsubscribe here, otherwise the NavigationManager keeps this component alive and calls
        // into it after disposal.
        Nav.LocationChanged -= OnLocationChanged;
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
    }

    private int _loadGeneration;
    private async Task LoadListAsync()
    {
        if (_conn is null || _type is null) { _objects = new(); return; }
        // Every list load bumps the generation. Only the latest one may write results or clear the
        // loading flag.
        var generation = ++_loadGeneration;
        _listLoading = true; _listError = null; _objects = new(); StateHasChanged();
        try
        {
            var p = new Dictionary<string, string> { ["connection"] = _conn };
            if (_db is not null) p["database"] = _db;
            if (!string.IsNullOrWhiteSpace(_search)) p["pattern"] = _search;
            p["skip"] = (_page * PageSize).ToString(CultureInfo.InvariantCulture);
            p["take"] = PageSize.ToString(CultureInfo.InvariantCulture);
            var r = await DataService.ExecuteAsync("sql-explorer", _type!, _scope!, p);
            // A newer list request has started since this one, so its rows and errors must not
            // replace the newer state. The finally block applies the same check and leaves the
            // loading flag to the newer request.
            if (generation != _loadGeneration) return; // superseded by a newer request
            if (!r.Success) { _listError = r.Error ?? "Load failed."; return; }
            var rows = SqlResultTable.Parse(r.Data);
            foreach (var row in rows)
            {
                // Different object types return the schema under different column names; the first
                // one present wins, and a missing schema becomes "". Rows with no recognised name
                // column are skipped.
                var schema = row.GetValueOrDefault("table_schema")
                          ?? row.GetValueOrDefault("routine_schema")
                          ?? row.GetValueOrDefault("schema_name")
                          ?? row.GetValueOrDefault("schema") ?? "";
                var name = row.GetValueOrDefault("table_name")
                        ?? row.GetValueOrDefault("routine_name")
                        ?? row.GetValueOrDefault("name");
                if (name is not null) _objects.Add(new ObjRow(schema, name));
            }
            // The pager total is read from total_count on the first row, falling back to the
            // number of rows returned.
            _total = rows.Count > 0 && int.TryParse(rows[0].GetValueOrDefault("total_count"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                   ? n : rows.Count;
        }
        catch (System.Exception ex) { if (generation == _loadGeneration) _listError = ex.Message; }
        finally { if (generation == _loadGeneration) { _listLoading = false; StateHasChanged(); } }
    }

    private System.Threading.CancellationTokenSource? _searchDebounce;
    private async Task OnSearchChanged()
    {
        // Each keystroke cancels the pending delay, so a load runs only after 250 ms with no
        // further input.
        _searchDebounce?.Cancel(); _searchDebounce?.Dispose();
        var cts = new System.Threading.CancellationTokenSource();
        _searchDebounce = cts;
        try { await Task.Delay(250, cts.Token); }
        catch (System.OperationCanceledException) { return; }
        // A new search always starts from the first page, because the old page index may lie
        // beyond the filtered total.
        _page = 0;
        await LoadListAsync();
    }
    private async Task NextPageAsync() { _page++; await LoadListAsync(); }
    private async Task PrevPageAsync() { if (_page > 0) { _page--; await LoadListAsync(); } }

    /// <summary>
    /// A list row's schema is "" when the row had none, so a null selected schema is compared as
    /// "".
    /// </summary>
    private bool IsSelected(ObjRow o) => _objName == o.Name && (_schema ?? "") == o.Schema;
    private string ListUrl() => "/apps/sql-explorer/browse?conn=" + System.Uri.EscapeDataString(_conn!)
                              + "&type=" + _type
                              + (_db is null ? "" : "&db=" + System.Uri.EscapeDataString(_db));
    private void SelectObject(ObjRow o)
    {
        // Selection goes through the URL, and OnLocationChanged then loads the detail. This keeps
        // back and forward navigation in step with the selection.
        var url = $"{ListUrl()}&schema={System.Uri.EscapeDataString(o.Schema)}&name={System.Uri.EscapeDataString(o.Name)}";
        Nav.NavigateTo(url, forceLoad: false, replace: false);
    }

    private async Task SelectTabAsync(string tab) { _tab = tab; await LoadTabAsync(); }

    private int _tabGeneration;
    private async Task LoadTabAsync()
    {
        if (_conn is null || _objName is null) return;
        // Only the latest tab load may write results or clear the loading flag.
        var generation = ++_tabGeneration;
        _tabLoading = true; _tabError = null; _tabRows = System.Array.Empty<Dictionary<string, string>>(); StateHasChanged();
        try
        {
            var p = new Dictionary<string, string> { ["connection"] = _conn };
            if (_schema is not null) p["schema"] = _schema;
            if (_db is not null) p["database"] = _db;
            JsonDocument? doc;
            switch (_tab)
            {
                case "Columns":
                case "Indexes":
                case "Triggers":
                case "Relationships":
                {
                    // `describe` returns one payload covering columns/indexes/triggers/relationships;
                    // fetch once per selected object and let the tab pick its slice — no refetch
                    // when cycling between tabs of the same object.
                    var describeKey = $"{_conn}|{_db}|{_schema}|{_objName}";
                    // The cache key leaves out the object type, so a table and a view that share
                    // connection, database, schema and name reuse one describe payload.
                    if (_describeDoc is null || _describeFor != describeKey)
                    {
                        p["table"] = _objName;
                        var r = await DataService.ExecuteAsync("sql-explorer", "describe", _scope!, p);
                        if (generation != _tabGeneration) return; // superseded by a newer request
                        if (!r.Success) { _tabError = r.Error ?? "Load failed."; return; }
                        _describeDoc = r.Data;
                        _describeFor = describeKey;
                    }
                    // Each tab reads the describe property named after its own label lowercased,
                    // e.g. "Indexes" reads "indexes". The slice is copied into a new document so
                    // SqlResultTable.Parse gets the same shape as the other actions. A missing
                    // property or a non-object root gives null, which parses to no rows.
                    doc = (_describeDoc?.RootElement is { ValueKind: JsonValueKind.Object } root
                        && root.TryGetProperty(_tab.ToLowerInvariant(), out var part))
                        ? JsonDocument.Parse(part.GetRawText()) : null;
                    break;
                }
                case "Definition":
                {
                    p["name"] = _objName;
                    // If the type is missing, the definition is looked up as a procedure.
                    p["kind"] = _type ?? "procedures";
                    var r = await DataService.ExecuteAsync("sql-explorer", "definition", _scope!, p);
                    if (generation != _tabGeneration) return; // superseded by a newer request
                    if (!r.Success) { _tabError = r.Error ?? "Load failed."; return; }
                    doc = r.Data;
                    break;
                }
                case "Preview":
                {
                    // Fully-qualified name when a database is active so the preview matches the
                    // right DB without relying on the session context switch.
                    var qualified = (_db is not null) ? $"{Ident(_db)}.{Ident(_schema ?? "dbo")}.{Ident(_objName)}"
                                   : (_schema is not null) ? $"{Ident(_schema)}.{Ident(_objName)}" : Ident(_objName);
                    p["sql"] = "SELECT * FROM " + qualified;
                    p["maxRows"] = "50";
                    // The database is already part of the qualified name, so sending it as a
                    // parameter as well is not needed.
                    p.Remove("database"); // the name already carries the database
                    var r = await DataService.ExecuteAsync("sql-explorer", "query", _scope!, p);
                    if (generation != _tabGeneration) return; // superseded by a newer request
                    if (!r.Success) { _tabError = r.Error ?? "Load failed."; return; }
                    doc = r.Data;
                    break;
                }
                default: doc = null; break;
            }
            _tabRows = SqlResultTable.Parse(doc);
            // Only the Definition tab keeps source text, taken from the "definition" column of the
            // first row. It is null when there are no rows, which shows the empty state.
            _definitionText = _tab == "Definition" ? _tabRows.FirstOrDefault()?.GetValueOrDefault("definition") : null;
        }
        catch (System.Exception ex) { if (generation == _tabGeneration) _tabError = ex.Message; }
        finally { if (generation == _tabGeneration) { _tabLoading = false; StateHasChanged(); } }
    }

    /// <summary>
    /// Wraps a name in ANSI double quotes, which PostgreSQL, SQL Server and ClickHouse all accept,
    /// and doubles any double quote inside it, so a"b becomes "a""b" and cannot end the identifier
    /// early.
    /// </summary>
    internal static string Ident(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private string? _loadedFor; // last selected (conn|type|db|schema|name) whose tab data was loaded
}
