/*
 * Shows a three-step onboarding card with a dismiss button. Whether it appears is decided once, in
 * OnInitializedAsync. The checks are: a user id exists, the user has not dismissed the primer
 * before, and the inbox and session counts are not both non-zero. Steps 2 and 3 show as done when
 * the unread inbox count or SessionCount is above zero. Dismissing hides the card at once, then
 * stores the dismissal for the user.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Shared;

/// <summary>
/// Persistent three-step explainer (connections → inbox → sessions) shown at the top of Home
/// until the user dismisses it. The dismissal is a per-user UiSetting. Auto-shows only when the
/// workspace is plausibly still new: no inbox items waiting OR no sessions yet — once both are
/// in motion, it's noise.
/// </summary>
[Authorize]
public class WorkspacePrimer : ComponentBase
{
    [Inject] private IIdentityContext Identity { get; set; } = default!;
    [Inject] private IUiLayoutService Layout { get; set; } = default!;
    [Inject] private IUiSettingsService Settings { get; set; } = default!;

    /// <summary>
    /// SessionCount also feeds the visibility check, but that check runs only at initialization. A
    /// later change updates step 3's text without showing or hiding the card.
    /// </summary>
    [Parameter] public int SessionCount { get; set; }

    /// <summary>
    /// This stays false unless every check passes, so any early return or exception leaves the card
    /// hidden.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// This is the layout's unread inbox count, read only when the card might be shown.
    /// </summary>
    private int _inboxCount;
    private string? _userId;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "primer card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "primer-steps");
        // Step 1 is fixed markup and is never marked done.
        builder.AddMarkupContent(4, "<a class=\"primer-step\" href=\"/me/connections\"><span class=\"primer-step-n\">1</span>\r\n                <span class=\"primer-step-label\">Connect your channels</span>\r\n                <span class=\"primer-step-sub\">Telegram, mail — sources feed your inbox</span></a>\r\n            ");

        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "class", "primer-step " + (_inboxCount > 0 ? "done" : ""));
        builder.AddAttribute(7, "href", "/inbox");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "primer-step-n");
        builder.AddContent(10, _inboxCount > 0 ? "✓" : "2");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n                ");
        builder.AddMarkupContent(12, "<span class=\"primer-step-label\">Triage in Inbox</span>\r\n                ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "primer-step-sub");
        // A count of 1 gives "1 item waiting", and 3 gives "3 items waiting".
        builder.AddContent(15, _inboxCount > 0
            ? $"{_inboxCount} item{(_inboxCount == 1 ? "" : "s")} waiting"
            : "incoming events become work items");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n            ");

        // Unlike the first two steps, step 3 is a plain span, not a link.
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "primer-step " + (SessionCount > 0 ? "done" : ""));
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "primer-step-n");
        builder.AddContent(21, SessionCount > 0 ? "✓" : "3");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n                ");
        builder.AddMarkupContent(23, "<span class=\"primer-step-label\">Work in a focus session</span>\r\n                ");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "primer-step-sub");
        builder.AddContent(26, SessionCount > 0
            ? $"{SessionCount} session{(SessionCount == 1 ? "" : "s")}"
            : "group related items below and dig in");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(30, "title", "Dismiss");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
        builder.OpenComponent<GfIcon>(32);
        builder.AddComponentParameter(33, "Name", "x");
        builder.AddComponentParameter(34, "Size", 12);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _userId = Identity.UserId;
            // Without a user id, there is nowhere to read or store the dismissal, so the card
            // stays hidden.
            if (string.IsNullOrEmpty(_userId))
            {
                return;
            }
            // The dismissal check comes before the layout fetch, so users who dismissed the card
            // skip that call.
            if (await Settings.GetWorkspacePrimerDismissedAsync(_userId))
            {
                return;
            }
            var layout = await Layout.GetLayoutDataAsync();
            _inboxCount = layout.InboxUnreadCount;
            // Hide once the workspace shows real motion in both lanes (any inbox plus any
            // session): the explainer is onboarding, not a permanent dashboard widget.
            if (_inboxCount > 0 && SessionCount > 0)
            {
                return;
            }
            // For example, 0 unread items and 4 sessions makes the card visible. Only both counts
            // being above zero hides it.
            _visible = true;
        }
        catch
        {
            // Swallow — a primer that throws is a primer that hides everything below it.
        }
    }

    private async Task DismissAsync()
    {
        // The local hide happens before the save, so the card disappears on the re-render after
        // the click even if saving fails.
        _visible = false;
        if (_userId is not null)
        {
            // The dismissal is keyed by user id, and that is the only value passed to the save
            // call.
            try { await Settings.DismissWorkspacePrimerAsync(_userId); }
            catch { /* best-effort persistence; the local hide already happened */ }
        }
    }
}
