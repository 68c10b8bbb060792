/*
 * Renders the admin diagnostics page as a Blazor component whose markup is built directly with
 * render-tree calls. On first initialization it fetches health, resource, storage and performance
 * data concurrently through the diagnostics service. Each loader owns one loading flag and one
 * data field, and reports failures into a shared error string. Rendering wraps the body in an
 * ErrorBoundary and shows a tab strip whose selected id picks one section builder. The
 * graph-maintenance tab wires three buttons to admin service calls, whose running flags and result
 * messages drive button and banner state on the next render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ValraVan.Application.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Both attributes apply together: the user must be signed in and must also hold at least one of
/// the roles in the comma-separated list, "admin" or "ValraVan-admin".
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/diagnostics")]
public class Diagnostics : ComponentBase
{
    /// <summary>
    /// Shared hint under every empty state, so it fits any tab whose data came back null or failed
    /// to load.
    /// </summary>
    private const string NoDataHint = "The diagnostics endpoint returned no data — see the error above, then reload.";

    /// <summary>
    /// Thin skeleton bar shown in place of a section while its loader is still in flight.
    /// </summary>
    private const string LoadingBarMarkup = "<div class=\"loading-skeleton\" style=\"height:3px\"></div>";

    [Inject]
    private IUiGraphAdminService GraphAdminService { get; set; } = default!;

    [Inject]
    private IUiDiagnosticsService DiagnosticsService { get; set; } = default!;

    /// <summary>
    /// Selected tab id compared in BuildBody; it starts on health, and "perf" rather than
    /// "performance" is the id the Performance tab uses.
    /// </summary>
    private string _tab = "health";

    /// <summary>
    /// Captured during render so the Retry button in the error content can call Recover on this
    /// boundary.
    /// </summary>
    private ErrorBoundary? _errorBoundary;
    /// <summary>
    /// Single page-level error message shown as one banner above the tabs; all four loaders write
    /// to it.
    /// </summary>
    private string? _error;

    /// <summary>
    /// The loading flags start true so the first render, which happens before the async fetches
    /// finish, shows the loading bar instead of the empty state.
    /// </summary>
    private bool _loadingHealth = true;
    private bool _loadingResources = true;
    private bool _loadingStorage = true;
    private bool _loadingPerformance = true;

    /// <summary>
    /// Each of these stays null until its loader succeeds; null after loading ends makes the
    /// section show its empty state.
    /// </summary>
    private UiHealthResponse? _healthData;
    private UiResourcesResponse? _resourcesData;
    private UiStorageResponse? _storageData;
    private UiPerformanceResponse? _performanceData;

    // ── Graph maintenance ───────────────────────────────────────────
    private bool _recomputeRunning;
    /// <summary>
    /// Each action has a running flag that disables its button and a result message shown in a
    /// success banner under it.
    /// </summary>
    private string? _recomputeResult;
    private bool _reembedUnembeddedRunning;
    private string? _reembedUnembeddedResult;
    private bool _reembedAllRunning;
    private string? _reembedAllResult;
    /// <summary>
    /// Shared by all three graph actions; starting any action clears it, so an earlier action's
    /// error disappears when another is run.
    /// </summary>
    private string? _graphAdminError;

    /// <summary>
    /// Both the active and the inactive tab carry the "tab" class; only the selected one also gets
    /// "active".
    /// </summary>
    private string TabCls(string tab) => _tab == tab ? "tab active" : "tab";

    /// <summary>
    /// Flags every experience for soft-link recompute through the admin service and reports how
    /// many were marked. The page does no rebuilding itself.
    /// </summary>
    private async Task RecomputeSoftLinks()
    {
        // Clearing the previous result and error before awaiting lets the first render after the
        // click show only the "Running…" state.
        _recomputeRunning = true;
        _recomputeResult = null;
        _graphAdminError = null;
        try
        {
            // The returned count goes straight into the success message, e.g. 240 gives "Marked
            // 240 experiences for soft-link recompute."
            var marked = await GraphAdminService.MarkAllForSoftLinkRecomputeAsync();
            _recomputeResult = $"Marked {marked} experiences for soft-link recompute. " +
                               "Worker rebuilds in batches over the next few minutes.";
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the caught exception does not reach the
            // ErrorBoundary, so the page stays usable.
            _graphAdminError = "Recompute failed: " + ex.Message;
        }
        finally
        {
            // Reset in finally so the button re-enables whether the call succeeded or threw.
            _recomputeRunning = false;
        }
    }

    /// <summary>
    /// Starts a full re-embed from page 0 in batches of 50 and turns the result into one of two
    /// messages, depending on whether the pass was capped.
    /// </summary>
    private async Task ReembedAll()
    {
        _reembedAllRunning = true;
        _reembedAllResult = null;
        _graphAdminError = null;
        try
        {
            // 50 per page keeps embedding pressure polite;
            // a large corpus may be capped and need continuing from a later page.
            var result = await GraphAdminService.ReEmbedAllAsync(batchSize: 50, startPage: 0);
            // When Truncated is set, the message points to the API endpoint with ResumeFromPage,
            // since this button always starts again at page 0. For example, Processed 500,
            // Remaining 120 and ResumeFromPage 10 give "Re-embedded 500 experiences; 120 still to
            // go" and "?startPage=10". When it is not set, the message asks for a soft-link
            // recompute next.
            _reembedAllResult = result.Truncated
                ? $"Re-embedded {result.Processed} experiences; {result.Remaining} still to go — this pass was " +
                  $"capped. Continue from page {result.ResumeFromPage} via POST /api/admin/graph/reembed-all" +
                  $"?startPage={result.ResumeFromPage}."
                : $"Re-embedded {result.Processed} experiences. " +
                  "Now run 'Recompute soft links' so adjacency reflects the new vectors.";
        }
        catch (Exception ex)
        {
            // Uses the same shared error field as the other graph actions, with a prefix naming
            // which action failed.
            _graphAdminError = "Re-embed all failed: " + ex.Message;
        }
        finally
        {
            // Guarantees the button leaves the "Running…" state even after a failure.
            _reembedAllRunning = false;
        }
    }

    /// <summary>
    /// Runs the unembedded-only backfill in batches of 50. Unlike ReembedAll it passes no start
    /// page, and a capped pass tells the user to run it again.
    /// </summary>
    private async Task ReembedUnembedded()
    {
        // Same start-of-action reset as the other two handlers: mark running, drop the old result,
        // clear the shared error.
        _reembedUnembeddedRunning = true;
        _reembedUnembeddedResult = null;
        _graphAdminError = null;
        try
        {
            // Touches only IsEmbedded=false experiences — the cheap pass before the full reseed.
            var result = await GraphAdminService.ReEmbedUnembeddedAsync(batchSize: 50);
            // A Truncated result reports both Processed and Remaining; an untruncated one states
            // that nothing is left unembedded.
            _reembedUnembeddedResult = result.Truncated
                ? $"Embedded {result.Processed} previously-unembedded experiences; {result.Remaining} still " +
                  "unembedded — this pass was capped. Run it again to continue."
                : $"Embedded {result.Processed} previously-unembedded experiences. Nothing left unembedded.";
        }
        catch (Exception ex)
        {
            // Failure text replaces any shared error left by another action.
            _graphAdminError = "Re-embed unembedded failed: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so the disabled attribute drops on the next render.
            _reembedUnembeddedRunning = false;
        }
    }

    /// <summary>
    /// Each loader catches its own exceptions, so Task.WhenAll completes normally and every section
    /// leaves its loading state even when some fetches fail.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Fetch all 4 parallel — load error gets set but page still shows partial data.
        await Task.WhenAll(LoadHealth(), LoadResources(), LoadStorage(), LoadPerformance());
    }

    /// <summary>
    /// Health is the only loader that also treats a null result as an error. The others leave a
    /// null result to show as that tab's empty state.
    /// </summary>
    private async Task LoadHealth()
    {
        // Set again here even though the field starts true, so the loader also works when called
        // outside first initialization.
        _loadingHealth = true;
        try
        {
            var result = await DiagnosticsService.GetHealthAsync();
            _healthData = result;
            // Unlike the other loaders, this assignment does not check _error first, so a health
            // failure replaces whatever message another loader already stored.
            if (_healthData is null) _error = "Failed to load health data";
        }
        catch (Exception ex) { _error = "Health check failed: " + ex.Message; }
        finally { _loadingHealth = false; }
    }

    /// <summary>
    /// Keeps the first error already recorded: a resources failure only fills _error when it is
    /// still null.
    /// </summary>
    private async Task LoadResources()
    {
        // Cleared in finally, so the Resources tab switches from the loading bar to data or to the
        // empty state.
        _loadingResources = true;
        try
        {
            // The result is stored as-is; a null result shows the empty state without setting an
            // error.
            var result = await DiagnosticsService.GetResourcesAsync();
            _resourcesData = result;
        }
        catch (Exception ex) { if (_error is null) _error = "Resources check failed: " + ex.Message; }
        finally { _loadingResources = false; }
    }

    /// <summary>
    /// Same pattern as LoadResources: store the result, and record an error only if none is set
    /// yet.
    /// </summary>
    private async Task LoadStorage()
    {
        // Drives the Storage tab's loading bar until the fetch settles.
        _loadingStorage = true;
        try
        {
            // A null result falls through to the empty state in BuildStorage.
            var result = await DiagnosticsService.GetStorageAsync();
            _storageData = result;
        }
        catch (Exception ex) { if (_error is null) _error = "Storage check failed: " + ex.Message; }
        finally { _loadingStorage = false; }
    }

    /// <summary>
    /// Same pattern as the other loaders, for GC, memory and thread-pool numbers.
    /// </summary>
    private async Task LoadPerformance()
    {
        // While true, BuildPerformance shows only the skeleton bar.
        _loadingPerformance = true;
        try
        {
            // Stored without validation; BuildPerformance checks only for null.
            var result = await DiagnosticsService.GetPerformanceAsync();
            _performanceData = result;
        }
        catch (Exception ex) { if (_error is null) _error = "Performance check failed: " + ex.Message; }
        finally { _loadingPerformance = false; }
    }

    /// <summary>
    /// Maps a status to a chip modifier class, ignoring case. Null or unknown statuses give an
    /// empty string, so only the plain "chip" class applies, e.g. "Degraded" → "warn".
    /// </summary>
    private static string HealthChip(string? status) => status?.ToLowerInvariant() switch
    {
        "healthy" => "success",
        "degraded" => "warn",
        "unhealthy" => "danger",
        _ => ""
    };

    /// <summary>
    /// Same mapping as HealthChip, but the result is placed inside "var(--…)". The fallback is
    /// therefore a real variable name, "text-3", rather than an empty string: null or "Unknown"
    /// gives "background:var(--text-3)".
    /// </summary>
    private static string HealthVar(string? status) => status?.ToLowerInvariant() switch
    {
        "healthy" => "success",
        "degraded" => "warn",
        "unhealthy" => "danger",
        _ => "text-3"
    };

    // ── Rendering ───────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the document title through the PageTitle component; it sits outside the
        // ErrorBoundary, so the title renders even when the body fails.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Diagnostics")));
        builder.CloseComponent();

        // Exceptions thrown while rendering BuildBody make the boundary show BuildErrorContent
        // instead of the whole page failing.
        builder.OpenComponent<ErrorBoundary>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildBody);
        // The exception argument is ignored; every error shows the same generic card.
        builder.AddAttribute(4, "ErrorContent", (RenderFragment<Exception>)(_ => BuildErrorContent));
        // Runs on each render and keeps the field pointing at the live boundary instance.
        builder.AddComponentReferenceCapture(5, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the page bar, the optional error banner, the tab strip and exactly one tab section
    /// chosen by _tab.
    /// </summary>
    private void BuildBody(RenderTreeBuilder b)
    {
        b.OpenComponent<PageBar>(0);
        b.AddComponentParameter(1, "Title", "Diagnostics");
        b.AddComponentParameter(2, "Crumb", "Administration");
        // The Meta fragment shows the overall health status in the page bar once health data
        // exists.
        b.AddAttribute(3, "Meta", (RenderFragment)BuildMeta);
        b.CloseComponent();

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "page-body");
        // One banner for whichever message _error ended up holding; it stays visible on every tab.
        if (_error is not null)
            Banner(b, 6, "banner danger mb-16", null, "alert", _error);

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "tabs");
        b.AddAttribute(9, "style", "margin-bottom:20px");
        // Each button gets its own region sequence, so the helper's internal sequence numbers can
        // repeat across calls. Labels start with a space to separate them from the icon.
        TabButton(b, 10, "health", "shield", " Health");
        TabButton(b, 11, "resources", "diagnostics", " Resources");
        TabButton(b, 12, "storage", "archive", " Storage");
        TabButton(b, 13, "perf", "bolt", " Performance");
        TabButton(b, 14, "graph", "graph", " Graph maintenance");
        TabButton(b, 15, "connections", "link", " Connections");
        b.CloseElement();

        // Any id not matched here, including "connections", falls through to the Connections
        // section.
        if (_tab == "health") BuildHealth(b, 16);
        else if (_tab == "resources") BuildResources(b, 17);
        else if (_tab == "storage") BuildStorage(b, 18);
        else if (_tab == "perf") BuildPerformance(b, 19);
        else if (_tab == "graph") BuildGraphMaintenance(b, 20);
        else BuildConnections(b, 21);

        b.CloseElement();
    }

    private void BuildMeta(RenderTreeBuilder b)
    {
        // Renders nothing until health data has loaded, and also when health loading failed.
        if (_healthData is null) return;
        b.AddMarkupContent(0, "<span class=\"dot\"></span> ");
        b.OpenElement(1, "span");
        b.AddContent(2, _healthData.Status);
        b.CloseElement();
    }

    /// <summary>
    /// Card shown by the ErrorBoundary in place of the body. Retry calls Recover, which makes the
    /// boundary try rendering its child content again.
    /// </summary>
    private void BuildErrorContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddAttribute(2, "style", "padding:14px;margin:16px;color:var(--danger-text)");
        b.AddContent(3, "An error occurred loading this page. ");
        b.OpenElement(4, "button");
        b.AddAttribute(5, "class", "btn btn-sm");
        // The null-conditional call means a click before the reference was captured does nothing.
        b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
        b.AddContent(7, "Retry");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Clicking assigns the captured tab id to _tab. The EventCallback then re-renders, and TabCls
    /// moves the "active" class to the new tab.
    /// </summary>
    private void TabButton(RenderTreeBuilder b, int seq, string tab, string icon, string label)
    {
        // The region scopes the sequence numbers starting at 0 below, so they cannot clash with
        // the caller's numbering.
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", TabCls(tab));
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        Icon(b, 3, icon, 12);
        b.AddContent(4, label);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Shows a loading bar, then either an overall-status stat next to a services list, or the
    /// empty state when health data is null.
    /// </summary>
    private void BuildHealth(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        if (_loadingHealth)
        {
            b.AddMarkupContent(0, LoadingBarMarkup);
        }
        else if (_healthData is not null)
        {
            // The chip class is computed once and used twice: as the chip modifier, and to add
            // "tone-success" to the stat only when the status maps to success.
            var chip = HealthChip(_healthData.Status);

            b.OpenElement(1, "div");
            b.AddAttribute(2, "style", "display:grid;grid-template-columns:320px 1fr;gap:16px;max-width:1200px");

            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "stat " + (chip == "success" ? "tone-success" : ""));
            b.AddMarkupContent(5, "<div class=\"stat-l\">Overall status</div>");
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "stat-v");
            b.OpenElement(8, "span");
            b.AddAttribute(9, "class", "chip " + chip);
            b.AddAttribute(10, "style", "font-size:12px");
            b.AddContent(11, _healthData.Status);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "stat-sub mono");
            // "g" is the general short date and time format, so the text follows the current
            // culture.
            b.AddContent(14, "as of " + _healthData.Timestamp.ToString("g"));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(15, "div");
            b.AddAttribute(16, "class", "card p-0");
            b.AddMarkupContent(17, "<div class=\"uppercase-label\" style=\"padding:12px 14px 6px\">Services</div>");
            // A null services list leaves the Services card with just its heading.
            if (_healthData.Services is not null)
            {
                // Every iteration reuses the same sequence numbers; rows are matched by position,
                // since no keys are set.
                foreach (UiServiceHealth service in _healthData.Services)
                {
                    b.OpenElement(18, "div");
                    b.AddAttribute(19, "style", "display:grid;grid-template-columns:1fr auto;gap:8px;align-items:center;padding:10px 14px;border-top:1px solid var(--divider)");
                    b.OpenElement(20, "div");
                    b.OpenElement(21, "div");
                    b.AddAttribute(22, "class", "row");
                    b.OpenElement(23, "span");
                    b.AddAttribute(24, "class", "chip-dot");
                    // The dot color comes from HealthVar, so unknown statuses fall back to the
                    // text-3 variable rather than an empty var().
                    b.AddAttribute(25, "style", "background:var(--" + HealthVar(service.Status) + ")");
                    b.CloseElement();
                    b.OpenElement(26, "span");
                    b.AddAttribute(27, "style", "font-weight:500;font-size:13px");
                    b.AddContent(28, service.Service);
                    b.CloseElement();
                    b.OpenElement(29, "span");
                    b.AddAttribute(30, "class", "muted fs-11");
                    b.AddContent(31, ": " + service.Status);
                    b.CloseElement();
                    b.CloseElement();
                    // The error line is added only for a non-empty error string, so healthy
                    // services stay one line tall.
                    if (!string.IsNullOrEmpty(service.Error))
                    {
                        b.OpenElement(32, "div");
                        b.AddAttribute(33, "style", "font-size:11px;color:var(--danger-text);margin-top:2px");
                        b.AddContent(34, service.Error);
                        b.CloseElement();
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
            }
            b.CloseElement();

            b.CloseElement();
        }
        else
        {
            EmptyState(b, 35, "shield", "No health data available.");
        }
        b.CloseRegion();
    }

    /// <summary>
    /// Shows five stat tiles taken from the memory, process and CPU sections of the resources
    /// response.
    /// </summary>
    private void BuildResources(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        if (_loadingResources)
        {
            b.AddMarkupContent(0, LoadingBarMarkup);
        }
        else if (_resourcesData is not null)
        {
            b.OpenElement(1, "div");
            b.AddAttribute(2, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(220px,1fr));gap:12px;max-width:1200px");
            // The unit goes into its own text node after the value, e.g. 512 with " MB" renders
            // "512 MB".
            Stat(b, 3, "Working set", _resourcesData.Memory.WorkingSetMb, " MB");
            Stat(b, 4, "GC heap", _resourcesData.Memory.GcHeapSizeMb, " MB");
            Stat(b, 5, "Threads", _resourcesData.Process.ThreadCount);
            Stat(b, 6, "Uptime", _resourcesData.Process.Uptime);
            Stat(b, 7, "Processors", _resourcesData.Cpu.ProcessorCount);
            b.CloseElement();
        }
        else
        {
            EmptyState(b, 8, "diagnostics", "No resource data available.");
        }
        b.CloseRegion();
    }

    /// <summary>
    /// Shows a count banner and a table with one row per storage system, or the empty state.
    /// </summary>
    private void BuildStorage(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        if (_loadingStorage)
        {
            b.AddMarkupContent(0, LoadingBarMarkup);
        }
        else if (_storageData is not null)
        {
            b.OpenElement(1, "div");
            b.AddAttribute(2, "style", "max-width:1000px");

            b.OpenElement(3, "div");
            // The banner always uses the success style and check icon; only the count text comes
            // from the data.
            b.AddAttribute(4, "class", "banner success mb-16");
            b.OpenElement(5, "span");
            b.AddAttribute(6, "class", "icon");
            Icon(b, 7, "check", 13);
            b.CloseElement();
            b.OpenElement(8, "div");
            b.OpenElement(9, "strong");
            b.AddContent(10, _storageData.StorageSystemsConfigured);
            b.CloseElement();
            b.AddContent(11, " storage systems configured");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(12, "div");
            b.AddAttribute(13, "class", "card p-0");
            b.OpenElement(14, "table");
            b.AddAttribute(15, "class", "table");
            b.AddMarkupContent(16, "<thead><tr><th style=\"width:240px\">Type</th><th>Provider</th><th style=\"width:130px\">Status</th></tr></thead>");
            b.OpenElement(17, "tbody");
            // Each row's chip always has the success class; only its text follows system.Status.
            foreach (UiStorageSystemInfo system in _storageData.StorageSystems)
            {
                b.OpenElement(18, "tr");
                b.OpenElement(19, "td");
                b.AddAttribute(20, "style", "font-weight:500");
                b.AddContent(21, system.Type);
                b.CloseElement();
                b.OpenElement(22, "td");
                b.AddAttribute(23, "class", "mono");
                b.AddContent(24, system.Provider);
                b.CloseElement();
                b.OpenElement(25, "td");
                b.OpenElement(26, "span");
                b.AddAttribute(27, "class", "chip success");
                b.AddContent(28, system.Status);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        else
        {
            EmptyState(b, 29, "archive", "No storage data available.");
        }
        b.CloseRegion();
    }

    /// <summary>
    /// Groups the performance response into three titled grids: GC collection counts, memory totals
    /// and thread-pool counters.
    /// </summary>
    private void BuildPerformance(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        if (_loadingPerformance)
        {
            b.AddMarkupContent(0, LoadingBarMarkup);
        }
        else if (_performanceData is not null)
        {
            b.OpenElement(1, "div");
            b.AddAttribute(2, "style", "display:grid;gap:20px;max-width:1200px");

            b.OpenElement(3, "div");
            b.AddMarkupContent(4, "<div class=\"uppercase-label mb-8\">Garbage collection</div>");
            b.OpenElement(5, "div");
            b.AddAttribute(6, "style", "display:grid;grid-template-columns:repeat(3,1fr);gap:12px");
            // The sub argument is named so the unit slot stays null, putting "collections" on its
            // own line under the number.
            Stat(b, 7, "Gen 0", _performanceData.Gc.Gen0Collections, sub: "collections");
            Stat(b, 8, "Gen 1", _performanceData.Gc.Gen1Collections, sub: "collections");
            Stat(b, 9, "Gen 2", _performanceData.Gc.Gen2Collections, sub: "collections");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(10, "div");
            b.AddMarkupContent(11, "<div class=\"uppercase-label mb-8\">Memory</div>");
            b.OpenElement(12, "div");
            b.AddAttribute(13, "style", "display:grid;grid-template-columns:repeat(2,1fr);gap:12px");
            // Both memory values use the " MB" unit suffix.
            Stat(b, 14, "Total memory", _performanceData.Gc.TotalMemoryMb, " MB");
            Stat(b, 15, "Total allocated", _performanceData.Gc.TotalAllocatedBytesMb, " MB");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(16, "div");
            b.AddMarkupContent(17, "<div class=\"uppercase-label mb-8\">Thread pool</div>");
            b.OpenElement(18, "div");
            b.AddAttribute(19, "style", "display:grid;grid-template-columns:repeat(3,1fr);gap:12px");
            // Thread-pool counters are shown bare, with no unit or sub line.
            Stat(b, 20, "Worker threads", _performanceData.Threading.WorkerThreads);
            Stat(b, 21, "Pending work", _performanceData.Threading.PendingWorkItems);
            Stat(b, 22, "Completed", _performanceData.Threading.CompletedWorkItems);
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }
        else
        {
            EmptyState(b, 23, "bolt", "No performance data available.");
        }
        b.CloseRegion();
    }

    /// <summary>
    /// Lays out the three graph-maintenance cards and, below them, the shared error banner for
    /// whichever action failed last.
    /// </summary>
    private void BuildGraphMaintenance(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "max-width:1000px");
        // Explanatory header inserted as raw markup; it describes the worker schedule and is not
        // read from any data.
        b.AddMarkupContent(2,
            "<div class=\"row mb-16\"><div style=\"font-size:14px;font-weight:600\">Experience graph</div>" +
            "<div class=\"muted\" style=\"font-size:12px;margin-left:12px\">" +
            "These actions reapply current embedding rules + soft-link threshold to existing experiences. " +
            "The graph worker runs every 5 minutes; triggers here just flag the work.</div></div>");

        b.OpenElement(3, "div");
        b.AddAttribute(4, "style", "display:grid;grid-template-columns:repeat(auto-fit,minmax(320px,1fr));gap:12px");

        // The running flag and result for each card are read at render time, so the card reflects
        // the handler's state after each re-render.
        GraphCard(b, 5,
            "<div style=\"font-weight:600;font-size:13px\">Recompute soft links</div>",
            "Flags every experience so the worker rebuilds soft links against the current " +
            "<code>maxDistance</code> + mutual-selection rules. No vectors changed.",
            "btn accent", null, RecomputeSoftLinks, _recomputeRunning, "refresh", "Run", _recomputeResult);

        GraphCard(b, 6,
            "<div style=\"font-weight:600;font-size:13px\">Re-embed unembedded</div>",
            "Backfills experiences with <code>IsEmbedded=false</code> (e.g. those flipped by the " +
            "upsert path after a content update). Cheap — only touches the stale subset.",
            "btn", null, ReembedUnembedded, _reembedUnembeddedRunning, "spark", "Run", _reembedUnembeddedResult);

        // The third card alone passes an inline button style and a longer idle label to mark it as
        // the costly action.
        GraphCard(b, 7,
            "<div class=\"row\"><div style=\"font-weight:600;font-size:13px\">Re-embed all</div> " +
            "<span class=\"chip warn\">expensive</span></div>",
            "Regenerates the embedding vector for every experience against the current " +
            "<code>GetSearchableText()</code> rules and embedding model. Run <strong>Recompute " +
            "soft links</strong> afterwards so adjacency reflects the new vectors.",
            "btn", "background:var(--warn);color:#fff;border-color:var(--warn)",
            ReembedAll, _reembedAllRunning, "replay", "Run (may take minutes)", _reembedAllResult);

        b.CloseElement();

        // One error banner serves all three cards, so it says which action failed through its
        // message prefix.
        if (_graphAdminError is not null)
            Banner(b, 8, "banner danger", "margin-top:16px", "alert", _graphAdminError);

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Builds one action card. Title and description are inserted as raw markup, so callers pass
    /// HTML strings. The action runs through an EventCallback, which re-renders when the handler
    /// first yields and again when it completes.
    /// </summary>
    private void GraphCard(RenderTreeBuilder b, int seq, string titleMarkup, string descriptionMarkup,
        string buttonClass, string? buttonStyle, Func<Task> action, bool running, string icon,
        string idleLabel, string? result)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddAttribute(2, "style", "padding:14px;display:flex;flex-direction:column;gap:10px");
        b.AddMarkupContent(3, titleMarkup);
        b.AddMarkupContent(4, "<div style=\"font-size:12px;color:var(--text-2);line-height:1.55;flex:1\">" +
                              descriptionMarkup + "</div>");
        b.OpenElement(5, "button");
        b.AddAttribute(6, "class", buttonClass);
        // The style attribute is left out entirely when null, so the buttonClass styling alone
        // applies.
        if (buttonStyle is not null) b.AddAttribute(7, "style", buttonStyle);
        b.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
        // Blazor drops the attribute when false and renders a bare disabled attribute when true,
        // which blocks repeat clicks while the action is running.
        b.AddAttribute(9, "disabled", running);
        Icon(b, 10, icon, 13);
        b.AddContent(11, " ");
        // The label switches to "Running…" while the flag is set, then back to the caller's idle
        // label.
        b.AddContent(12, running ? "Running…" : idleLabel);
        b.CloseElement();
        // The result banner appears only after the action has set a message; starting the action
        // again clears it.
        if (result is not null)
            Banner(b, 13, "banner success", null, "check", result);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders fixed content: two transport rows and a storage-role table written as literal
    /// markup. Nothing on this tab comes from the loaded diagnostics data.
    /// </summary>
    private void BuildConnections(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:grid;grid-template-columns:1fr 1fr;gap:20px;max-width:1100px");

        b.OpenElement(2, "div");
        b.AddMarkupContent(3, "<div class=\"uppercase-label mb-8\">Transport protocols</div>");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "card p-0");
        // The second row's style adds a top border to divide it from the first.
        TransportRow(b, 6, "HTTP", "Streamable HTTP", "display:flex;align-items:center;gap:10px;padding:12px 14px");
        TransportRow(b, 7, "WS", "WebSocket", "display:flex;align-items:center;gap:10px;padding:12px 14px;border-top:1px solid var(--divider)");
        b.CloseElement();
        b.CloseElement();

        // The whole storage-connections table is one markup block, so it is not diffed element by
        // element.
        b.AddMarkupContent(8,
            "<div><div class=\"uppercase-label mb-8\">Storage connections</div>" +
            "<div class=\"card p-0\"><table class=\"table\"><thead><tr><th>Role</th><th>Provider</th></tr></thead>" +
            "<tbody><tr><td style=\"font-weight:500\">Vector store</td><td class=\"mono\">Qdrant</td></tr>" +
            "<tr><td style=\"font-weight:500\">Event store</td><td class=\"mono\">PostgreSQL</td></tr>" +
            "<tr><td style=\"font-weight:500\">Cache store</td><td class=\"mono\">Redis</td></tr></tbody></table></div></div>");

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Tag and name are concatenated into raw markup, so they must already be HTML-ready text. The
    /// status chip always reads "live" with the success style.
    /// </summary>
    private static void TransportRow(RenderTreeBuilder b, int seq, string tag, string name, string style)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", style);
        b.AddMarkupContent(2, "<span class=\"tag\">" + tag + "</span>");
        b.AddMarkupContent(3, "<span style=\"font-size:13px\">" + name + "</span> <div class=\"spacer\"></div>");
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "chip success");
        Icon(b, 6, "check", 10);
        b.AddContent(7, " live");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The value is an object so ints, doubles and strings share one helper; AddContent renders it
    /// as text. The label and sub line are inserted as raw markup, the value and unit as plain
    /// text.
    /// </summary>
    private static void Stat(RenderTreeBuilder b, int seq, string label, object? value, string? unit = null, string? sub = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "stat");
        b.AddMarkupContent(2, "<div class=\"stat-l\">" + label + "</div>");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "stat-v mono");
        b.AddContent(5, value);
        // The unit and sub line are optional and are only emitted when supplied.
        if (unit is not null) b.AddContent(6, unit);
        b.CloseElement();
        if (sub is not null) b.AddMarkupContent(7, "<div class=\"stat-sub\">" + sub + "</div>");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A shared banner with an icon and plain text. The text goes through AddContent, so messages
    /// built from exception text are rendered escaped.
    /// </summary>
    private static void Banner(RenderTreeBuilder b, int seq, string cssClass, string? style, string icon, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", cssClass);
        // The style attribute is added only when supplied, e.g. the graph error banner's top
        // margin.
        if (style is not null) b.AddAttribute(2, "style", style);
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "icon");
        Icon(b, 5, icon, 13);
        b.CloseElement();
        b.OpenElement(6, "div");
        b.AddContent(7, text);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps GfEmptyState with the same NoDataHint for every tab; only the icon and message vary.
    /// </summary>
    private static void EmptyState(RenderTreeBuilder b, int seq, string icon, string message)
    {
        b.OpenRegion(seq);
        b.OpenComponent<GfEmptyState>(0);
        b.AddComponentParameter(1, "Icon", icon);
        b.AddComponentParameter(2, "Message", message);
        b.AddComponentParameter(3, "Hint", NoDataHint);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Every icon in the page goes through here; the region lets callers place it at any sequence
    /// number.
    /// </summary>
    private static void Icon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenRegion(seq);
        b.OpenComponent<GfIcon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.AddComponentParameter(2, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }
}
