/*
 * Renders one labelled form row: a fixed-width label, then either a text input or caller-supplied
 * ChildContent, then an error or help line. The input is bound one way. Each keystroke goes out
 * through ValueChanged, so the parent must feed the new text back through Value, as @bind-Value
 * does. A non-empty error message takes the place of the help text.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Kit;

/// <summary>Labelled text input (.fld-row/.fld-input/.fld-label/.fld-help/.fld-error). `Type` defaults to "text".</summary>
public class GfField : ComponentBase
{
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public string Type { get; set; } = "text";
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Required { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public string? HelpText { get; set; }
    /// <summary>Label column width.</summary>
    [Parameter] public string LabelWidth { get; set; } = "120px";
    /// <summary>Arbitrary content rendered in place of the text input.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fld-row mb-8");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "fld-label");
        // LabelWidth is inserted as raw CSS; the default produces "width:120px".
        builder.AddAttribute(4, "style", "width:" + LabelWidth);
        builder.AddContent(5, Label);
        // Required only adds a visual " *" marker; no validation happens here.
        builder.AddContent(6, Required ? " *" : "");
        builder.CloseElement();

        // When ChildContent is set, no input is rendered, so Type, Placeholder, Value, Disabled
        // and ValueChanged have no effect.
        if (ChildContent is not null)
        {
            builder.AddContent(7, ChildContent);
        }
        else
        {
            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "class", "fld-input");
            builder.AddAttribute(10, "type", Type);
            builder.AddAttribute(11, "placeholder", Placeholder);
            builder.AddAttribute(12, "value", Value);
            // The handler is attached to oninput rather than onchange, so the parent sees every
            // keystroke, not only the value on blur.
            builder.AddAttribute(13, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            builder.AddAttribute(14, "disabled", Disabled);
            builder.CloseElement();
        }

        if (ShowError is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "fld-error");
            builder.AddContent(17, ShowError);
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(HelpText))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "fld-help");
            builder.AddContent(20, HelpText);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A null event value stays null instead of becoming an empty string.
    /// </summary>
    private Task OnInput(ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString());

    private string? ShowError => !string.IsNullOrEmpty(Error) ? Error : null;
}
