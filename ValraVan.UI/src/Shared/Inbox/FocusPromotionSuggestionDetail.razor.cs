/*
 * Shows a suggestion that a cluster of items become a focus, with its name, member count and
 * sample previews, and offers promote, attach and ignore actions. Promote, Attach and Ignore
 * follow one pattern: read the item's "signature" content field, stop if it is empty or Missing,
 * clear the error, set _busy, then call the promotion service. A non-null returned string is shown
 * as an error, and a null result fires OnChanged. Exceptions are logged, and their message is
 * shown. The attach picker loads focuses from the landscape service the first time it opens and
 * leaves out the default focus. The chosen key is bound through the select into _attachFocusKey,
 * and _busy disables every button while any call is pending.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.InboxRendering;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>
/// Inbox detail view for <c>InboxPayloadKind.FocusPromotionSuggestion</c> — a cluster of related
/// items looks like it deserves its own focus, and the user is asked here rather than the
/// cluster being promoted silently.
/// <para>
/// Four actions: promote to a new focus, attach the cluster to an existing one, ignore it for a
/// while, or ignore it forever.
/// </para>
/// </summary>
[Authorize]
public class FocusPromotionSuggestionDetail : ComponentBase
{
    [Inject] private ILogger<FocusPromotionSuggestionDetail> Logger { get; set; } = null!;
    [Inject] private IUiLandscapeService Landscape { get; set; } = null!;
    [Inject] private IUiDefaultFocusPromotionService Promotion { get; set; } = null!;

    [Parameter] public UiInboxItem Item { get; set; } = null!;
    [Parameter] public int TimelineCount { get; set; }
    /// <summary>
    /// Invoked only after a service call returns no reason; refusals and exceptions never raise it.
    /// </summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    private string SuggestedName => InboxContentAccessors.ContentField(Item, "suggestedName");
    private int MemberCount => InboxContentAccessors.ContentCountAt(Item, "memberIds");
    private List<string> Samples => InboxContentAccessors.ContentList(Item, "samples");

    private bool _busy;
    /// <summary>
    /// Cleared at the start of each action and whenever the picker is toggled, so only the latest
    /// failure is shown.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// Flipped by the attach button and by Cancel, and set false after a successful attach.
    /// </summary>
    private bool _showAttach;
    /// <summary>
    /// Set only after a successful load, so a failed load is tried again the next time the picker
    /// opens.
    /// </summary>
    private bool _attachLoaded;
    /// <summary>
    /// Empty means no focus is chosen, which disables the Attach button and makes Attach return
    /// early.
    /// </summary>
    private string _attachFocusKey = string.Empty;
    private List<UiFocusSummary> _focuses = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without an item, only the placeholder renders and no actions are offered.
        if (Item is null)
        {
            builder.AddMarkupContent(0, "<div class=\"muted fs-12\">No payload.</div>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "col");
        builder.AddAttribute(3, "style", "gap:12px");

        // Summary card
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fld-row");
        builder.AddMarkupContent(8, "<div class=\"muted\">Suggested focus</div>\n                ");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "font-size:14px;font-weight:600");
        builder.AddContent(11, SuggestedName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n            ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "fld-row");
        builder.AddMarkupContent(15, "<div class=\"muted\">Related items</div>\n                ");
        builder.OpenElement(16, "div");
        // The count comes from the "memberIds" content entry, not from the samples, so it can be
        // larger than the preview list.
        builder.AddContent(17, MemberCount);
        builder.AddContent(18, " related items");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Preview of a few members
        var samples = Samples;
        // The preview card is left out entirely when there are no samples.
        if (samples.Count > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card");
            builder.AddMarkupContent(21, "<div class=\"muted\" style=\"font-size:11px;margin-bottom:6px\">Preview</div>\n                ");
            builder.OpenElement(22, "ul");
            builder.AddAttribute(23, "style", "margin:0;padding-left:18px;display:flex;flex-direction:column;gap:4px");
            foreach (var sample in samples)
            {
                builder.OpenElement(24, "li");
                builder.AddAttribute(25, "class", "fs-12");
                builder.AddContent(26, sample);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // Actions
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "row");
        builder.AddAttribute(29, "style", "gap:8px;flex-wrap:wrap;align-items:center");

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "btn primary");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Promote));
        builder.AddAttribute(33, "disabled", _busy);
        AddIcon(builder, 34, "check");
        builder.AddMarkupContent(35, " Promote to new focus\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n            ");

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "btn");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAttach));
        builder.AddAttribute(40, "disabled", _busy);
        AddIcon(builder, 41, "link");
        builder.AddMarkupContent(42, " Attach to existing\n            ");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n\n            ");

        builder.AddMarkupContent(44, "<span class=\"muted fs-11\">Ignore for</span>\n            ");
        // Each ignore button passes its own time-to-live to Ignore; "forever" passes null.
        AddIgnoreButton(builder, 45, TimeSpan.FromDays(1), "1 day");
        builder.AddMarkupContent(46, "\n            ");
        AddIgnoreButton(builder, 47, TimeSpan.FromDays(7), "7 days");
        builder.AddMarkupContent(48, "\n            ");
        AddIgnoreButton(builder, 49, null, "forever");
        builder.CloseElement();

        // Attach picker
        if (_showAttach)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "card");
            builder.AddAttribute(52, "style", "display:flex;flex-direction:column;gap:8px");
            builder.AddMarkupContent(53, "<div class=\"muted fs-11\">Attach these items to an existing focus</div>");
            // The empty message appears only after a completed load finds no focuses. Before
            // loading finishes, or after a failed load, the select renders with just the
            // placeholder option.
            if (_attachLoaded && _focuses.Count == 0)
            {
                builder.AddMarkupContent(54, "<div class=\"muted fs-12\">No other focuses to attach to — use Promote to create one.</div>");
            }
            else
            {
                builder.OpenElement(55, "select");
                builder.AddAttribute(56, "class", "input");
                builder.AddAttribute(57, "disabled", _busy);
                builder.AddAttribute(58, "value", BindConverter.FormatValue(_attachFocusKey));
                // The binder writes the browser's selection into _attachFocusKey, and
                // SetUpdatesAttributeName marks "value" as changed by the browser so the diff
                // keeps it in step.
                builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { _attachFocusKey = value; }, _attachFocusKey));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(60, "option");
                // The placeholder's empty value lets the user pick it again, which resets the key
                // to empty and disables Attach.
                builder.AddAttribute(61, "value");
                builder.AddContent(62, "— choose a focus —");
                builder.CloseElement();
                foreach (var focus in _focuses)
                {
                    builder.OpenElement(63, "option");
                    builder.AddAttribute(64, "value", focus.Key);
                    // Falls back to the key when a focus has a blank title, so every option has
                    // visible text.
                    builder.AddContent(65, string.IsNullOrWhiteSpace(focus.Title) ? focus.Key : focus.Title);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(66, "\n                    ");

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "row");
                builder.AddAttribute(69, "style", "gap:8px");
                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "class", "btn accent");
                builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Attach));
                builder.AddAttribute(73, "disabled", _busy || string.IsNullOrEmpty(_attachFocusKey));
                AddIcon(builder, 74, "link");
                builder.AddMarkupContent(75, " Attach\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(76, "\n                        ");
                builder.OpenElement(77, "button");
                builder.AddAttribute(78, "class", "btn");
                // Cancel only hides the picker; the loaded focuses and the chosen key remain, and
                // reopening does not reload.
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAttach = false; }));
                builder.AddAttribute(80, "disabled", _busy);
                builder.AddContent(81, "Cancel");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_lastError))
        {
            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "style", "color:var(--danger);font-size:12px");
            builder.AddContent(84, _lastError);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the icon's inner sequence numbers (0 to 2) their own scope, so each call
    /// site needs only its one outer sequence number.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<GfIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", 13);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wrapped in a region for the same reason as AddIcon; the lambda captures ttl, so each button
    /// ignores for its own span.
    /// </summary>
    private void AddIgnoreButton(RenderTreeBuilder builder, int sequence, TimeSpan? ttl, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Ignore(ttl)));
        builder.AddAttribute(3, "disabled", _busy);
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task ToggleAttach()
    {
        _showAttach = !_showAttach;
        _lastError = null;
        // Loads only on an open that has not yet loaded successfully; closing the picker never
        // fetches.
        if (_showAttach && !_attachLoaded)
            await LoadFocusesAsync();
    }

    private async Task LoadFocusesAsync()
    {
        try
        {
            var landscape = await Landscape.GetLandscapeAsync();
            // The default focus is compared by ordinal equality and removed, and a null landscape
            // gives an empty list.
            _focuses = landscape?.Focuses
                .Where(f => !string.Equals(f.Key, landscape.DefaultFocusKey, StringComparison.Ordinal))
                .ToList() ?? new List<UiFocusSummary>();
            _attachLoaded = true;
        }
        catch (Exception ex)
        {
            // On failure _attachLoaded stays false and the message shows under the actions.
            _lastError = ex.Message;
            Logger.LogWarning(ex, "FocusPromotionSuggestionDetail: failed to load focuses for attach");
        }
    }

    private async Task Promote()
    {
        var sig = Item is null ? null
            : InboxContentAccessors.ContentField(Item, "signature");
        // Without a usable signature the click does nothing, and no error is shown.
        if (string.IsNullOrEmpty(sig) || sig == InboxContentAccessors.Missing) return;

        _lastError = null;
        _busy = true;
        try
        {
            var reason = await Promotion.PromoteAsync(sig);
            // A returned string is the service's refusal; the return inside try still runs the
            // finally, so _busy is cleared.
            if (reason is not null)
            {
                _lastError = reason;
                return;
            }
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            Logger.LogWarning(ex, "FocusPromotionSuggestionDetail: promote failed for sig {Sig}", sig);
        }
        finally { _busy = false; }
    }

    private async Task Attach()
    {
        var sig = Item is null ? null
            : InboxContentAccessors.ContentField(Item, "signature");
        if (string.IsNullOrEmpty(sig) || sig == InboxContentAccessors.Missing) return;
        // The button is already disabled in this case; this check also covers a click that arrives
        // before the re-render.
        if (string.IsNullOrEmpty(_attachFocusKey)) return;

        _lastError = null;
        _busy = true;
        try
        {
            var reason = await Promotion.AttachAsync(sig, _attachFocusKey);
            if (reason is not null)
            {
                _lastError = reason;
                return;
            }
            // The picker closes only on success, so after a refusal the chosen focus is still
            // selected for a retry.
            _showAttach = false;
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            Logger.LogWarning(ex, "FocusPromotionSuggestionDetail: attach failed for sig {Sig} → {Focus}", sig, _attachFocusKey);
        }
        finally { _busy = false; }
    }

    private async Task Ignore(TimeSpan? ttl)
    {
        var sig = Item is null ? null
            : InboxContentAccessors.ContentField(Item, "signature");
        if (string.IsNullOrEmpty(sig) || sig == InboxContentAccessors.Missing) return;

        _lastError = null;
        _busy = true;
        try
        {
            // A null ttl comes from the "forever" button and is passed to the service unchanged.
            var reason = await Promotion.IgnoreAsync(sig, ttl);
            if (reason is not null)
            {
                _lastError = reason;
                return;
            }
            // As with Promote, the parent is notified only when the service returns no reason.
            await OnChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            Logger.LogWarning(ex, "FocusPromotionSuggestionDetail: ignore failed for sig {Sig}", sig);
        }
        finally { _busy = false; }
    }
}
