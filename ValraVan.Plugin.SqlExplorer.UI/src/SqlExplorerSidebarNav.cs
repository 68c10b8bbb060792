/*
 * Renders a collapsible sidebar tree of SQL connections that it fetches through the
 * "connections_list" data action. On init it resolves the caller's scope and then loads the list.
 * After that, each navigation from outside /apps/sql-explorer into it reloads the list. Expanding
 * a connection whose provider looks like SQL Server fetches its databases once and adds a database
 * level. Each leaf links to the browse page, and the link matching the current URL's conn, type
 * and db is marked active. Click handlers change the shared ConnNode and DbNode objects in
 * _connections, and each reload carries their expansion and database state over by connection
 * name.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;

namespace ValraVan.Plugin.SqlExplorer.UI;

/// <summary>
/// Sidebar tree: each registered connection expands to per-type links
/// (tables / views / procedures / functions) plus a new-query link.
/// SQL Server connections get an extra database level, loaded via the
/// <c>databases</c> action. Item types are plugin-local constants.
/// </summary>
[PluginSidebarComponent("sql-explorer")]
public class SqlExplorerSidebarNav : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading row.
    /// </summary>
    private bool _loading = true;
    private List<ConnNode> _connections = new();
    /// <summary>
    /// Absolute path of the previous location, compared in OnLocationChanged to detect entering the
    /// app.
    /// </summary>
    private string _lastPath = "";

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IIdentityContext Identity { get; set; } = default!;
    [Inject] private IPluginPageDataService DataService { get; set; } = default!;

    /// <summary>
    /// Stays null until OnInitializedAsync resolves it, and every data call is skipped while it is
    /// null.
    /// </summary>
    private UiScopeContext? _scope;
    private string? _error;

    /// <summary>
    /// Fixed type keys. ListHref puts them in the URL unescaped, and IsActiveList compares them
    /// against the type query value.
    /// </summary>
    private static readonly (string Type, string Label, string Icon)[] TypeLinks =
    {
        ("tables", "Tables", "list"),
        ("views", "Views", "search"),
        ("procedures", "Procedures", "bolt"),
        ("functions", "Functions", "flow"),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Header row with refresh button
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddAttribute(2, "style", "align-items:center");
        builder.AddMarkupContent(3, "<div class=\"sb-section-label flex-1\">Object browser</div>\n");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(7, "title", "Refresh connections");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.OpenComponent<GfIcon>(9);
        builder.AddComponentParameter(10, "Name", "refresh");
        builder.AddComponentParameter(11, "Size", 11);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The error banner does not return early, so after a failed reload the previous tree still
        // renders below it.
        if (_error is not null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sb-item fs-11");
            builder.AddAttribute(14, "style", "color:var(--danger-text)");
            builder.AddAttribute(15, "title", _error);
            builder.AddMarkupContent(16, "\nCouldn't load connections — ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "btn btn-sm ghost");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddContent(21, "retry");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_loading)
        {
            builder.AddMarkupContent(22, "<div class=\"sb-item dim\">Loading connections…</div>");
            return;
        }

        // An empty list shows this hint only when no error is set, so a failed first load shows
        // just the error banner.
        if (_connections.Count == 0 && _error is null)
        {
            builder.AddMarkupContent(23, "<div class=\"sb-item dim fs-11\">No connections yet — add one under Connections.</div>");
            return;
        }

        // Sequence numbers are fixed per source position, so Blazor diffs the repeated buttons by
        // order.
        foreach (var c in _connections)
        {
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "sb-item sqlx-tree-btn");
            // The lambda captures this iteration's node, so each button toggles its own
            // connection.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleConnectionAsync(c)));
            RenderIcon(builder, 28, c.Expanded ? "chevD" : "chevR", 11);
            builder.AddMarkupContent(33, "\n");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "status-dot " + (c.Connected ? "online" : "offline"));
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "truncate");
            builder.AddAttribute(39, "title", $"{c.Name} ({c.Provider})");
            builder.AddContent(40, c.Name);
            builder.CloseElement();
            builder.CloseElement();

            if (!c.Expanded) continue;

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "sqlx-subtree");
            // For an expanded SQL Server connection, the database rows come before the new-query
            // link.
            if (c.MultiDatabase)
            {
                if (c.DbLoading)
                {
                    builder.AddMarkupContent(43, "<div class=\"sb-item sb-subitem dim fs-11\">Loading databases…</div>");
                }
                else if (c.DbError is not null)
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "sb-item sb-subitem fs-11");
                    builder.AddAttribute(46, "style", "color:var(--danger-text)");
                    builder.AddAttribute(47, "title", c.DbError);
                    builder.AddContent(48, "failed to load databases");
                    builder.CloseElement();
                }
                else if (c.Databases.Count == 0)
                {
                    builder.AddMarkupContent(49, "<div class=\"sb-item sb-subitem dim fs-11\">no databases visible</div>");
                }
                else
                {
                    foreach (var d in c.Databases)
                    {
                        builder.OpenElement(50, "button");
                        builder.AddAttribute(51, "type", "button");
                        builder.AddAttribute(52, "class", "sb-item sb-subitem sqlx-tree-btn");
                        // No StateHasChanged here, because an EventCallback created with this as
                        // receiver re-renders the component after the handler runs.
                        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { d.Expanded = !d.Expanded; }));
                        RenderIcon(builder, 54, d.Expanded ? "chevD" : "chevR", 10);
                        builder.AddMarkupContent(59, "\n");
                        builder.OpenElement(60, "span");
                        builder.AddAttribute(61, "class", "truncate");
                        builder.AddContent(62, d.Name);
                        builder.CloseElement();
                        builder.CloseElement();

                        if (d.Expanded)
                        {
                            builder.OpenElement(63, "div");
                            builder.AddAttribute(64, "class", "sqlx-subtree");
                            RenderTypeLinks(builder, 65, c.Name, d.Name);
                            builder.CloseElement();
                        }
                    }
                }
            }
            else
            {
                // Non-SQL-Server connections get the four type links directly, with no db
                // parameter.
                RenderTypeLinks(builder, 76, c.Name, null);
            }

            // New-query link
            builder.OpenElement(87, "a");
            builder.AddAttribute(88, "class", "sb-item sb-subitem");
            // Only the connection name is sent, so the query page opens without a database even
            // under a database node.
            builder.AddAttribute(89, "href", $"/apps/sql-explorer/query?conn={Uri.EscapeDataString(c.Name)}");
            RenderIcon(builder, 90, "bolt", 11);
            builder.AddMarkupContent(95, "\n");
            builder.AddMarkupContent(96, "<span>New query</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The region makes the inner sequence numbers 0–4 local, and callers leave a gap after the
    /// sequence they pass (28 then 33).
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sb-item-icon");
        builder.OpenComponent<GfIcon>(2);
        builder.AddComponentParameter(3, "Name", name);
        builder.AddComponentParameter(4, "Size", size);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits the four TypeLinks entries in a region, so the inner sequences 0–6 repeat safely for
    /// each call site (65 and 76).
    /// </summary>
    private void RenderTypeLinks(RenderTreeBuilder builder, int sequence, string conn, string? database)
    {
        builder.OpenRegion(sequence);
        foreach (var (type, label, icon) in TypeLinks)
        {
            builder.OpenElement(0, "a");
            // Active state is computed from Nav.Uri at render time, not stored.
            builder.AddAttribute(1, "class", "sb-item sb-subitem " + (IsActiveList(conn, type, database) ? "active" : ""));
            builder.AddAttribute(2, "href", ListHref(conn, type, database));
            RenderIcon(builder, 3, icon, 11);
            builder.AddMarkupContent(4, "\n");
            builder.OpenElement(5, "span");
            builder.AddContent(6, label);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Recorded before subscribing, so the first LocationChanged compares against the page the
        // component was created on.
        _lastPath = new Uri(Nav.Uri).AbsolutePath;
        Nav.LocationChanged += OnLocationChanged;
        // The scope must be resolved before loading, otherwise LoadConnectionsAsync only sets "Not
        // authenticated.".
        _scope = await SqlScope.ResolveAsync(Identity, AuthStateProvider);
        await LoadConnectionsAsync();
    }

    private async Task LoadConnectionsAsync()
    {
        // With data already shown, the old tree stays visible during reload instead of the loading
        // row.
        _loading = _connections.Count == 0; // soft refresh when data exists
        _error = null;
        try
        {
            // Early returns keep the old _connections, so a failed refresh leaves the previous
            // tree in place.
            if (_scope is null) { _error = "Not authenticated."; return; }
            var result = await DataService.ExecuteAsync("sql-explorer", "connections_list", _scope);
            if (!result.Success) { _error = result.Error ?? "Load failed."; return; }

            // Nodes are matched to the new rows by name, ignoring case. A name present only in the
            // old list is dropped.
            var prev = _connections.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
            _connections = new List<ConnNode>();
            foreach (var row in SqlResultTable.Parse(result.Data))
            {
                // Rows without a name become "?", and every such row matches the same previous
                // node.
                var name = row.GetValueOrDefault("name") ?? "?";
                prev.TryGetValue(name, out var kept);
                var node = new ConnNode
                {
                    Name = name,
                    Provider = row.GetValueOrDefault("provider") ?? "",
                    Connected = string.Equals(row.GetValueOrDefault("status"), "Connected", StringComparison.OrdinalIgnoreCase),
                    Expanded = kept?.Expanded ?? false,
                };
                // A carried-over DbLoaded of true means the databases are not fetched again, so a
                // refresh does not update database lists.
                if (kept is not null)
                {
                    node.Databases.AddRange(kept.Databases);
                    node.DbLoaded = kept.DbLoaded;
                    node.DbError = kept.DbError;
                }
                _connections.Add(node);
            }
        }
        catch (Exception ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// StateHasChanged is needed when this runs from OnLocationChanged through InvokeAsync, where
    /// no event callback triggers a render.
    /// </summary>
    private async Task RefreshAsync() { await LoadConnectionsAsync(); StateHasChanged(); }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        var path = new Uri(e.Location).AbsolutePath;
        // For example, /home → /apps/sql-explorer/browse reloads, but /apps/sql-explorer/browse →
        // /apps/sql-explorer/query does not.
        var wasInApp = _lastPath.StartsWith("/apps/sql-explorer", StringComparison.OrdinalIgnoreCase);
        var inApp = path.StartsWith("/apps/sql-explorer", StringComparison.OrdinalIgnoreCase);
        _lastPath = path;
        // Marshalled onto the renderer's context because LocationChanged can be raised outside it,
        // and the task is not awaited.
        if (inApp && !wasInApp) _ = InvokeAsync(RefreshAsync);
    }

    /// <summary>
    /// Unsubscribes so the longer-lived NavigationManager stops calling into a disposed component.
    /// </summary>
    public void Dispose() => Nav.LocationChanged -= OnLocationChanged;

    // ── Tree ────────────────────────────────────────────────────

    private async Task ToggleConnectionAsync(ConnNode c)
    {
        c.Expanded = !c.Expanded;
        // The databases action runs at most once per node: only when expanding, only for SQL
        // Server providers, and only if nothing is loaded or in flight. A failed load leaves
        // DbLoaded false, so collapsing and expanding again retries it and clears the old DbError
        // first.
        if (!c.Expanded || !c.MultiDatabase || c.DbLoaded || c.DbLoading || _scope is null)
            return;
        c.DbLoading = true;
        c.DbError = null;
        // Renders now so "Loading databases…" appears while the request is pending.
        StateHasChanged();
        try
        {
            var result = await DataService.ExecuteAsync("sql-explorer", "databases", _scope,
                new() { ["connection"] = c.Name });
            if (!result.Success) { c.DbError = result.Error ?? "Load failed."; return; }
            foreach (var row in SqlResultTable.Parse(result.Data))
            {
                // Accepts either a database_name or a name column, and skips rows where both are
                // missing or empty.
                var db = row.GetValueOrDefault("database_name") ?? row.GetValueOrDefault("name");
                if (!string.IsNullOrEmpty(db)) c.Databases.Add(new DbNode { Name = db });
            }
            // Set only after a successful parse, so any failure above leaves it false and allows a
            // retry.
            c.DbLoaded = true;
        }
        catch (Exception ex) { c.DbError = ex.Message; }
        finally { c.DbLoading = false; StateHasChanged(); }
    }

    /// <summary>
    /// For example, ("My Db", "views", "sales") gives
    /// /apps/sql-explorer/browse?conn=My%20Db&amp;type=views&amp;db=sales, and a null database
    /// omits &amp;db.
    /// </summary>
    private static string ListHref(string conn, string kind, string? database) =>
        $"/apps/sql-explorer/browse?conn={Uri.EscapeDataString(conn)}&type={kind}"
        + (database is null ? "" : $"&db={Uri.EscapeDataString(database)}");

    private bool IsActiveList(string conn, string kind, string? database)
    {
        var uri = new Uri(Nav.Uri);
        if (!uri.AbsolutePath.StartsWith("/apps/sql-explorer/browse", StringComparison.OrdinalIgnoreCase))
            return false;
        var q = QueryHelpers.ParseQuery(uri.Query);
        // A link without a database is active only when the URL has no db key, so it is not
        // highlighted on a database-scoped page of the same connection.
        bool dbMatch = database is null
            ? !q.ContainsKey("db")
            : q.TryGetValue("db", out var db) && db == database;
        // ParseQuery decodes values, so they are compared with the raw, unescaped names by exact
        // match.
        return dbMatch
            && q.TryGetValue("conn", out var c) && c == conn
            && q.TryGetValue("type", out var t) && t == kind;
    }

    private sealed class ConnNode
    {
        public required string Name { get; init; }
        public string Provider { get; init; } = "";
        public bool Connected { get; init; }
        public bool Expanded { get; set; }
        /// <summary>
        /// Substring match ignoring case: "SqlServer" or "MSSQL" gives true, and "postgres" gives
        /// false.
        /// </summary>
        public bool MultiDatabase =>
            Provider.Contains("sqlserver", StringComparison.OrdinalIgnoreCase)
            || Provider.Contains("mssql", StringComparison.OrdinalIgnoreCase);
        public bool DbLoading { get; set; }
        public bool DbLoaded { get; set; }
        public string? DbError { get; set; }
        /// <summary>
        /// Filled only by ToggleConnectionAsync or copied over on reload, and never cleared.
        /// </summary>
        public List<DbNode> Databases { get; } = new();
    }

    private sealed class DbNode
    {
        public required string Name { get; init; }
        public bool Expanded { get; set; }
    }
}
