/*
 * A modal confirm/cancel dialog built by hand on a render tree. A caller passes text and an async
 * callback to Show. Show stores them in fields, makes the dialog visible and asks for a re-render.
 * While hidden, BuildRenderTree emits nothing. While visible it draws a scrim, header, body and
 * footer. Every cancel path and the confirm button clear the visible flag and the stored callback.
 * When a reason is required, the typed text drives both the hint and the confirm button's disabled
 * state, and the textarea gets focus once after opening.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Kit;

/// <summary>
/// Shared confirm/cancel dialog with an optional reason field.
///
/// <para>Open it with <c>Show(…)</c>. Cancel, the close icon and a scrim click close
/// without invoking the callback.</para>
/// </summary>
public class ConfirmDialog : ComponentBase
{
    private string _title = "", _body = "", _confirmLabel = "Confirm", _reason = "";
    private ElementReference _reasonBox;
    /// <summary>
    /// Set by Show and cleared on the next OnAfterRenderAsync, so focus moves only once per opening
    /// and not on every keystroke re-render.
    /// </summary>
    private bool _shouldFocusReason;
    private bool _visible, _requireReason;
    private Func<string, Task>? _onConfirm;

    /// <summary>
    /// When <paramref name="requireReason"/> is true a reason textarea is shown and the confirm
    /// button stays disabled until it holds non-blank text.
    /// </summary>
    public void Show(string title, string body, string confirmLabel, Func<string, Task> onConfirm, bool requireReason = false)
    { _title = title; _body = body; _confirmLabel = confirmLabel; _onConfirm = onConfirm; _requireReason = requireReason; _reason = ""; _visible = true; _shouldFocusReason = requireReason; StateHasChanged(); }

    /// <summary>
    /// Dropping the callback means a later confirm click cannot invoke it. The event callback is
    /// created with this component as receiver, so Blazor re-renders after it runs.
    /// </summary>
    private void Cancel() { _visible = false; _onConfirm = null; }

    private async Task ConfirmAsync()
    {
        // The callback and reason are copied before the fields are reset, so the callback still
        // runs after the dialog closes. For example, "  late delivery " arrives as "late
        // delivery". When no reason is required the callback receives "".
        var cb = _onConfirm; var reason = _reason.Trim();
        _visible = false; _onConfirm = null;
        if (cb is not null) await cb(reason);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-scrim");
        // A click anywhere on the scrim counts as cancel.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        // This stops clicks inside the modal from bubbling up to the scrim, which would otherwise
        // close it.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Header: title, spacer and close icon.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-hd");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "modal-title");
        builder.AddContent(10, _title);
        builder.CloseElement();
        builder.AddMarkupContent(11, "<div class=\"spacer\"></div>");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.OpenComponent<GfIcon>(15);
        builder.AddComponentParameter(16, "Name", "x");
        builder.AddComponentParameter(17, "Size", 12);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Body: message and, when required, the reason box.
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "modal-bd");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style", "font-size:12px;color:var(--text-2)");
        builder.AddContent(23, _body);
        builder.CloseElement();
        if (_requireReason)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "style", "margin-top:10px");
            builder.OpenElement(26, "textarea");
            builder.AddAttribute(27, "class", "input");
            builder.AddAttribute(28, "style", "width:100%;min-height:64px");
            builder.AddAttribute(29, "placeholder", "Reason");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(_reason));
            // Each input event writes the textarea text into _reason and re-renders, which
            // refreshes the hint and the confirm button's disabled state.
            builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => _reason = value, _reason));
            // This tells the renderer that the value attribute is changed by the input event, so
            // the field and the DOM stay in step.
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(32, value => _reasonBox = value);
            builder.CloseElement();
            // The hint shows only while the reason is empty or whitespace. Once text is typed it
            // disappears.
            if (string.IsNullOrWhiteSpace(_reason))
                builder.AddMarkupContent(33, "<div style=\"font-size:11px;color:var(--text-3);margin-top:2px\">A reason is required — it goes on the audit record.</div>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Footer: cancel and confirm.
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "modal-ft");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "btn ghost");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(40, "Cancel");
        builder.CloseElement();
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "class", "btn");
        builder.AddAttribute(44, "style", "color:var(--danger)");
        // This is true only when a reason is required and blank. "   " keeps the button disabled,
        // while "x" enables it.
        builder.AddAttribute(45, "disabled", _requireReason && string.IsNullOrWhiteSpace(_reason));
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        builder.AddContent(47, _confirmLabel);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Visibility is checked again because the dialog may have closed before this render
        // finished.
        if (_shouldFocusReason && _visible && _requireReason)
        {
            _shouldFocusReason = false;
            // Any exception from focusing is swallowed so it does not escape the after-render
            // callback.
            try
            {
                await _reasonBox.FocusAsync();
            }
            catch
            {
            }
        }
    }
}
