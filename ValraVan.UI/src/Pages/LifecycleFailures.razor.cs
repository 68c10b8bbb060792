/*
 * Admin page that lists recorded lifecycle backflow failures from the injected service and lets an
 * operator replay or dismiss each one. LoadAsync runs on initialization and from the Refresh
 * button, filling the list and the total count. The render tree picks one of four states: loading,
 * error, empty, or a table with a summary card. Row buttons call ActAsync, which stores the
 * service's result for the banner and reloads the list only when the action succeeded. The
 * _loading and _busy flags disable buttons while work is in flight.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Both attributes must be satisfied: the user has to be authenticated and hold at least one of the
/// two comma-separated roles.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/lifecycle-failures")]
public class LifecycleFailures : ComponentBase
{
    /// <summary>
    /// Set by the framework before OnInitializedAsync runs; the default! only silences the nullable
    /// warning.
    /// </summary>
    [Inject] private IUiLifecycleFailureService FailureService { get; set; } = default!;

    /// <summary>
    /// Starts empty rather than null so the Count checks in the render tree work before the first
    /// load finishes; each reload asks the service for at most 100 entries.
    /// </summary>
    private IReadOnlyList<UiLifecycleFailure> _failures = Array.Empty<UiLifecycleFailure>();
    private bool _loading;
    /// <summary>
    /// Comes from CountAsync and can exceed the number of loaded rows; the summary text compares
    /// the two.
    /// </summary>
    private long _total;
    /// <summary>
    /// While true, every row's Replay and Dismiss button is disabled, so only one action runs at a
    /// time; Refresh watches _loading instead.
    /// </summary>
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Cleared at the start of each load and each action, and drawn only in the table branch, so it
    /// is hidden once the list becomes empty, for example after dismissing the last row.
    /// </summary>
    private UiLifecycleFailureActionResult? _actionResult;

    /// <summary>
    /// The sequence numbers are literals tied to each call site, which Blazor's diffing relies on;
    /// rows carry no key, so they are matched by position between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Lifecycle Failures");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Lifecycle Failures");
        builder.AddComponentParameter(6, "Crumb", "Workflow");
        builder.AddAttribute(7, "Meta", (RenderFragment)(meta =>
        {
            meta.AddMarkupContent(8, "<span>Inbox-lifecycle backflow events that matched no rule, failed to start, or threw. <b>Unmatched is the ordinary outcome</b> for an event no rule claims — only the red ones went wrong. Replay re-publishes the event; dismiss discards it.</span>");
        }));
        builder.AddAttribute(9, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(10, "button");
            actions.AddAttribute(11, "class", "btn");
            // The callback targets this component, so a render follows after LoadAsync completes.
            actions.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            // When the value is false, Blazor leaves the disabled attribute out entirely.
            actions.AddAttribute(13, "disabled", _loading);
            actions.OpenComponent<GfIcon>(14);
            actions.AddComponentParameter(15, "Name", "refresh");
            actions.AddComponentParameter(16, "Size", 13);
            actions.CloseComponent();
            actions.AddMarkupContent(17, " Refresh\r\n        ");
            actions.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\r\n\r\n");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "page-body");
        // Branch order sets precedence: loading hides any error, and an error hides both the empty
        // state and the table.
        if (_loading)
        {
            builder.AddMarkupContent(21, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "card");
            builder.AddAttribute(24, "style", "padding:14px;color:var(--danger-text)");
            builder.AddContent(25, _error);
            builder.CloseElement();
        }
        else if (_failures.Count == 0)
        {
            builder.OpenComponent<GfEmptyState>(26);
            builder.AddComponentParameter(27, "Icon", "check");
            builder.AddComponentParameter(28, "Message", "No lifecycle backflow failures recorded. Clean.");
            builder.AddComponentParameter(29, "Style", "padding:32px 16px");
            builder.CloseComponent();
        }
        else
        {
            if (_actionResult != null)
            {
                // The left border colour follows Success, green for OK and red for Error.
                var border = _actionResult.Success
                    ? "border-left:3px solid var(--success-text)"
                    : "border-left:3px solid var(--danger-text)";
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "card");
                builder.AddAttribute(32, "style", "padding:12px;margin-bottom:12px;\r\n                " + border);
                builder.OpenElement(33, "strong");
                builder.AddContent(34, _actionResult.Success ? "OK" : "Error");
                builder.AddContent(35, ":");
                builder.CloseElement();
                builder.AddContent(36, " ");
                builder.AddContent(37, _actionResult.Message);
                builder.CloseElement();
            }

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "card");
            builder.AddAttribute(40, "style", "padding:12px;margin-bottom:16px;display:flex;align-items:center");
            builder.OpenElement(41, "span");
            builder.AddAttribute(42, "class", "mono dim fs-11");
            // These counts cover only the loaded rows, not _total. For example, 100 rows with 30
            // whose reason is no_template give "70 failed, 30 unmatched".
            var unmatched = _failures.Count(failure => IsUnmatched(failure.Reason));
            var failed = _failures.Count - unmatched;
            // With _total 250 and 100 rows this reads "showing 100 of 250 recorded"; with 40 of 40
            // it reads "40 recorded". ActAsync does not re-query the count, so after an action
            // this uses the count from the last LoadAsync.
            builder.AddContent(43, _total > _failures.Count
                ? $"showing {_failures.Count} of {_total} recorded"
                : $"{_total} recorded");
            builder.AddMarkupContent(44, "\r\n                ");
            builder.AddContent(45, $" — {failed} failed, {unmatched} unmatched");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "card p-0");
            builder.OpenElement(48, "table");
            builder.AddAttribute(49, "class", "table");
            builder.AddMarkupContent(50, "<thead><tr><th class=\"w-150\">When (UTC)</th>\r\n                        <th class=\"w-90\">Source</th>\r\n                        <th class=\"w-110\">Action</th>\r\n                        <th>Aggregate</th>\r\n                        <th class=\"w-150\">Reason</th>\r\n                        <th style=\"width:180px;text-align:right\">Actions</th></tr></thead>\r\n                ");
            builder.OpenElement(51, "tbody");
            // Rows appear in the order ListAsync returns them.
            foreach (var failure in _failures)
            {
                builder.OpenElement(52, "tr");

                builder.OpenElement(53, "td");
                builder.AddAttribute(54, "class", "mono dim fs-11");
                builder.AddContent(55, failure.OccurredAtUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(56, "\r\n                            ");

                builder.OpenElement(57, "td");
                builder.AddContent(58, failure.Source);
                builder.CloseElement();
                builder.AddMarkupContent(59, "\r\n                            ");

                builder.OpenElement(60, "td");
                builder.AddAttribute(61, "class", "mono fs-12");
                builder.AddContent(62, failure.Action);
                builder.CloseElement();
                builder.AddMarkupContent(63, "\r\n                            ");

                builder.OpenElement(64, "td");
                builder.AddAttribute(65, "class", "mono fs-12");
                builder.AddContent(66, failure.AggregateKey);
                builder.CloseElement();
                builder.AddMarkupContent(67, "\r\n                            ");

                builder.OpenElement(68, "td");
                // Only the exact ordinal reason no_template gets the neutral chip, with the reason
                // in its tooltip. Any other value, including null or a different casing, gets the
                // red chip showing the reason text.
                if (IsUnmatched(failure.Reason))
                {
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "chip");
                    builder.AddAttribute(71, "title", failure.Reason + " — no automation rule claimed this event. Nothing failed.");
                    builder.AddMarkupContent(72, "<span class=\"chip-dot\"></span>unmatched\r\n                                    ");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(73, "span");
                    builder.AddAttribute(74, "class", "chip danger");
                    builder.AddAttribute(75, "title", failure.Reason);
                    builder.AddMarkupContent(76, "<span class=\"chip-dot\"></span>");
                    builder.AddContent(77, failure.Reason);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n                            ");

                builder.OpenElement(79, "td");
                builder.AddAttribute(80, "style", "text-align:right");

                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "btn");
                builder.AddAttribute(83, "disabled", _busy);
                // Each foreach iteration has its own failure variable, so every button's lambda
                // replays that row's Id.
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReplayAsync(failure.Id)));
                // For unmatched rows the tooltip warns that replay hits the same rules again;
                // other rows get the re-publish wording.
                builder.AddAttribute(85, "title", IsUnmatched(failure.Reason)
                    ? "Re-runs the same rules over this event. Unless you have added or corrected a rule since, it will be unmatched again."
                    : "Re-publishes the event for the subscriber to reprocess.");
                builder.OpenComponent<GfIcon>(86);
                builder.AddComponentParameter(87, "Name", "replay");
                builder.AddComponentParameter(88, "Size", 13);
                builder.CloseComponent();
                builder.AddMarkupContent(89, " Replay\r\n                                ");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\r\n                                ");

                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "class", "btn ghost");
                builder.AddAttribute(93, "disabled", _busy);
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DismissAsync(failure.Id)));
                builder.OpenComponent<GfIcon>(95);
                builder.AddComponentParameter(96, "Name", "x");
                builder.AddComponentParameter(97, "Size", 13);
                builder.CloseComponent();
                builder.AddMarkupContent(98, " Dismiss\r\n                                ");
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
    /// LoadAsync calls StateHasChanged itself, so the loading skeleton appears during the first
    /// fetch.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>No rule claimed the event. Expected, not an error — and not something a replay can fix without a rule change.</summary>
    private static bool IsUnmatched(string? reason) =>
        string.Equals(reason, "no_template", StringComparison.Ordinal);

    /// <summary>
    /// Clears the error and the banner, sets the loading flag and renders before awaiting. The list
    /// and the count are fetched one after the other. If ListAsync throws, the old rows stay in
    /// _failures but only the error is shown. If CountAsync throws, the new rows are kept and
    /// _total is stale. The finally block always clears loading and renders again.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        _actionResult = null;
        StateHasChanged();
        try
        {
            _failures = await FailureService.ListAsync(100);
            _total = await FailureService.CountAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Replay and Dismiss differ only in the service call they hand to ActAsync.
    /// </summary>
    private Task ReplayAsync(string id) => ActAsync(() => FailureService.ReplayAsync(id));
    private Task DismissAsync(string id) => ActAsync(() => FailureService.DismissAsync(id));

    /// <summary>
    /// Clears the previous banner and disables the row buttons, then awaits the action. A
    /// successful result triggers a list reload; a failed result leaves the list as it was. Any
    /// exception, whether from the action or from that reload, is turned into a Fail result. So a
    /// reload that throws after a successful action shows an error banner.
    /// </summary>
    private async Task ActAsync(Func<Task<UiLifecycleFailureActionResult>> action)
    {
        _busy = true;
        _actionResult = null;
        StateHasChanged();
        try
        {
            _actionResult = await action();
            if (_actionResult.Success)
                _failures = await FailureService.ListAsync(100);
        }
        catch (Exception ex)
        {
            _actionResult = UiLifecycleFailureActionResult.Fail(ex.Message);
        }
        finally
        {
            // Runs whether or not anything threw, re-enabling the buttons and rendering the stored
            // result.
            _busy = false;
            StateHasChanged();
        }
    }
}
