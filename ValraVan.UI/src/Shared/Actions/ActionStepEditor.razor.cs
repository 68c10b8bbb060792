/*
 * Renders the editor for one action invocation, writes every edit straight into the bound
 * ActionInvocation, then raises InvocationChanged with that same object. BuildRenderTree looks up
 * the catalog descriptor on every render and parses its input schema. A non-empty field list gets
 * typed controls chosen by JSON type, while an empty one gets the freeform key/value table.
 * Parameter values are kept as strings in Invocation.Params whatever the field type. Each handler
 * that mutates the invocation ends in Changed(), so the parent sees each edit as it happens.
 */
namespace ValraVan.UI.Components.Shared.Actions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Application.Abstractions.Actions;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Kit;

/// <summary>
/// One action-step row: shows the catalog entry for the action, or an orphan badge when it is
/// not in the catalog, plus parameter editing. When the descriptor carries an input schema the
/// parameters get typed controls; otherwise a freeform key/value table is shown. Optionally also
/// captures a compensation action (saga rollback path) and always the orphan policy.
/// </summary>
[Authorize]
public class ActionStepEditor : ComponentBase
{
    /// <summary>
    /// Queried on every render, so a descriptor appearing in or leaving the catalog changes the
    /// header and form on the next render.
    /// </summary>
    [Inject] IUiActionCatalogService Catalog { get; set; } = default!;

    /// <summary>
    /// Edited in place: handlers mutate this instance rather than a copy. It starts as a fresh
    /// instance when the parent binds none.
    /// </summary>
    [Parameter] public ActionInvocation Invocation { get; set; } = new();
    [Parameter] public EventCallback<ActionInvocation> InvocationChanged { get; set; }
    /// <summary>
    /// When false, the compensation block and its palette are left out; the orphan-policy radios
    /// still render.
    /// </summary>
    [Parameter] public bool AllowCompensation { get; set; }

    /// <summary>
    /// The first 8 hex characters of a new Guid, for example "3f2a9c1b", give each editor instance
    /// its own radio-group name. This keeps two editors on one page from sharing a single
    /// Block/Drop selection.
    /// </summary>
    private readonly string _radioGroup = Guid.NewGuid().ToString("N")[..8];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An empty ActionId skips the lookup. A null descriptor drives the orphan header below and
        // passes a null schema to the parser.
        ActionDescriptor? descriptor = string.IsNullOrEmpty(Invocation.ActionId) ? null : Catalog.TryGet(Invocation.ActionId);
        IReadOnlyList<ActionFormField> fields = ActionSchemaForm.Parse(descriptor?.InputSchema);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "padding:10px 12px");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row");
        builder.AddAttribute(5, "style", "gap:6px;align-items:center;margin-bottom:6px");
        if (descriptor == null)
        {
            // Orphan header: the chip, the raw ActionId (or "(no action)" when it is empty), and a
            // note repeating the id.
            builder.AddMarkupContent(6, "<span class=\"chip danger\" title=\"not in catalog\">⚠ orphan</span> ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "mono");
            builder.AddContent(9, string.IsNullOrEmpty(Invocation.ActionId) ? "(no action)" : Invocation.ActionId);
            builder.CloseElement();
            builder.AddMarkupContent(10, " ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "dim fs-10");
            builder.AddContent(13, "'");
            builder.AddContent(14, Invocation.ActionId);
            builder.AddContent(15, "' not in catalog");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "mono");
            builder.AddContent(18, descriptor.Title ?? descriptor.Id);
            builder.CloseElement();
            builder.AddMarkupContent(19, " ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "dim fs-10");
            builder.AddContent(22, descriptor.Binding);
            builder.AddMarkupContent(23, " · ");
            builder.AddContent(24, descriptor.Intent);
            builder.CloseElement();
            if (descriptor.Destructive)
            {
                builder.AddMarkupContent(25, "<span class=\"chip danger\" title=\"destructive\">⚠</span>");
            }
            // The bell chip appears only when the descriptor lists notification targets. Its
            // tooltip joins them with commas, e.g. ["ops","audit"] gives "ops, audit".
            if (descriptor.Notifies.Count > 0)
            {
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "chip");
                builder.AddAttribute(28, "title", string.Join(", ", descriptor.Notifies));
                builder.AddMarkupContent(29, "🔔");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Schema-driven form: one row per parsed field. The label marks required fields with an
        // asterisk and shows the JSON type, and the control is chosen by that type.
        if (fields.Count > 0)
        {
            // Sequence numbers inside this loop are constant per source position, as Blazor's
            // diffing expects. Repeated rows share them and, having no SetKey, are matched by
            // order.
            foreach (ActionFormField field in fields)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "field-row");
                builder.AddAttribute(32, "style", "margin:4px 0");
                builder.OpenElement(33, "label");
                builder.AddContent(34, field.Name);
                if (field.Required)
                {
                    builder.AddMarkupContent(35, "<span style=\"color:var(--danger-text)\">*</span>");
                }
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "dim fs-10");
                builder.AddContent(38, field.JsonType);
                builder.CloseElement();
                builder.CloseElement();

                switch (field.JsonType)
                {
                    case "boolean":
                        builder.OpenElement(39, "input");
                        builder.AddAttribute(40, "type", "checkbox");
                        builder.AddAttribute(41, "aria-label", field.Name);
                        // A stored value counts as checked only when it equals "true" ignoring
                        // case. A missing key gives null and leaves the box unchecked.
                        builder.AddAttribute(42, "checked", string.Equals(GetParam(field.Name), "true", StringComparison.OrdinalIgnoreCase));
                        // The checkbox change event carries a bool, which is stored back as the
                        // string "true" or "false", not as a JSON boolean.
                        builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                            e => SetParam(field.Name, e.Value is bool on && on ? "true" : "false")));
                        builder.CloseElement();
                        break;
                    case "integer":
                        // Integers get a number input, yet the stored value is whatever text the
                        // browser reports, with no parsing here.
                        builder.OpenElement(44, "input");
                        builder.AddAttribute(45, "class", "input");
                        builder.AddAttribute(46, "type", "number");
                        builder.AddAttribute(47, "aria-label", field.Name);
                        builder.AddAttribute(48, "value", GetParam(field.Name));
                        builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetParam(field.Name, AsStr(e.Value))));
                        builder.CloseElement();
                        break;
                    case "number":
                        builder.OpenElement(50, "input");
                        builder.AddAttribute(51, "class", "input");
                        builder.AddAttribute(52, "type", "text");
                        // A text box with inputmode decimal asks touch keyboards for a numeric
                        // pad, while the stored value stays the raw text, e.g. "3.5" is kept as
                        // "3.5".
                        builder.AddAttribute(53, "inputmode", "decimal");
                        builder.AddAttribute(54, "aria-label", field.Name);
                        builder.AddAttribute(55, "value", GetParam(field.Name));
                        builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetParam(field.Name, AsStr(e.Value))));
                        builder.CloseElement();
                        break;
                    case "object":
                        builder.OpenElement(57, "textarea");
                        builder.AddAttribute(58, "class", "input mono");
                        builder.AddAttribute(59, "rows", "3");
                        builder.AddAttribute(60, "aria-label", field.Name);
                        builder.AddAttribute(61, "placeholder", "JSON");
                        builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetParam(field.Name, AsStr(e.Value))));
                        // A textarea takes its current value as child content rather than a value
                        // attribute. The typed text is stored unchanged, with no JSON validation
                        // here.
                        builder.AddContent(63, GetParam(field.Name));
                        builder.CloseElement();
                        break;
                    case "array":
                        builder.OpenElement(64, "input");
                        builder.AddAttribute(65, "class", "input");
                        builder.AddAttribute(66, "aria-label", field.Name);
                        builder.AddAttribute(67, "placeholder", "comma-separated");
                        // Array values are kept as one comma-separated string, e.g. "a,b,c";
                        // nothing here splits them.
                        builder.AddAttribute(68, "value", GetParam(field.Name));
                        builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetParam(field.Name, AsStr(e.Value))));
                        builder.CloseElement();
                        break;
                    // Any other JSON type, such as string or an unrecognised one, falls back to a
                    // plain text input.
                    default:
                        builder.OpenElement(70, "input");
                        builder.AddAttribute(71, "class", "input");
                        builder.AddAttribute(72, "aria-label", field.Name);
                        builder.AddAttribute(73, "value", GetParam(field.Name));
                        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetParam(field.Name, AsStr(e.Value))));
                        builder.CloseElement();
                        break;
                }
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "kv-h");
            // Freeform mode, used whenever the parsed field list is empty. The header tells the
            // user values may contain {{placeholder}} tokens, which this editor stores verbatim.
            builder.AddMarkupContent(77, "<span>Parameters <span class=\"dim\">(no schema — freeform; values support <code>{{placeholder}}</code>)</span></span> <div class=\"spacer\"></div> ");
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "class", "btn btn-sm");
            // Adds a blank-keyed row; AddFreeformRow picks a key that does not clash with existing
            // ones.
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddFreeformRow));
            builder.OpenComponent<GfIcon>(81);
            builder.AddComponentParameter(82, "Name", "plus");
            builder.AddComponentParameter(83, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(84, " Add");
            builder.CloseElement();
            builder.CloseElement();

            foreach (string key in FreeformKeys())
            {
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "tr-row");
                // Keying each row by its parameter name keeps a row's inputs tied to that key when
                // other rows are added, removed or renamed.
                builder.SetKey(key);
                builder.OpenElement(87, "input");
                builder.AddAttribute(88, "class", "input mono kv-key");
                builder.AddAttribute(89, "aria-label", "Parameter key");
                builder.AddAttribute(90, "value", key);
                // The lambda captures the key as rendered, so the handler renames from that old
                // key to the newly typed one.
                builder.AddAttribute(91, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => RenameParam(key, AsStr(e.Value))));
                builder.AddAttribute(92, "placeholder", "key");
                builder.CloseElement();
                builder.AddMarkupContent(93, " <span class=\"tr-arrow\">=</span> ");
                builder.OpenElement(94, "input");
                builder.AddAttribute(95, "class", "input mono kv-val");
                builder.AddAttribute(96, "aria-label", "Parameter value");
                builder.AddAttribute(97, "value", GetParam(key));
                builder.AddAttribute(98, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetParam(key, AsStr(e.Value))));
                builder.AddAttribute(99, "placeholder", "{{value}}");
                builder.CloseElement();
                builder.AddMarkupContent(100, " ");
                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "class", "btn btn-icon btn-sm ghost danger");
                builder.AddAttribute(103, "title", "Remove parameter");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveParam(key)));
                builder.OpenComponent<GfIcon>(105);
                builder.AddComponentParameter(106, "Name", "x");
                builder.AddComponentParameter(107, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // Compensation section: shows the current compensation id or "(none)", a clear button only
        // when one is set, and a palette whose pick replaces it.
        if (AllowCompensation)
        {
            builder.AddMarkupContent(108, "<div class=\"kv-h\" style=\"margin-top:6px\"><span>Compensation <span class=\"dim\">(reverse plugin-op run on saga rollback)</span></span></div> ");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "row");
            builder.AddAttribute(111, "style", "gap:6px;align-items:center");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "mono");
            builder.AddContent(114, Invocation.CompensationActionId ?? "(none)");
            builder.CloseElement();
            if (Invocation.CompensationActionId != null)
            {
                builder.OpenElement(115, "button");
                builder.AddAttribute(116, "class", "btn btn-icon btn-sm ghost danger");
                builder.AddAttribute(117, "title", "Clear compensation");
                builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCompensation));
                builder.OpenComponent<GfIcon>(119);
                builder.AddComponentParameter(120, "Name", "x");
                builder.AddComponentParameter(121, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(122, " ");
            builder.OpenComponent<ActionPalette>(123);
            builder.AddComponentParameter(124, "OnPick", EventCallback.Factory.Create<string>(this, OnPickCompensation));
            builder.CloseComponent();
        }

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "row");
        builder.AddAttribute(127, "style", "gap:12px;margin-top:8px");
        builder.AddMarkupContent(128, "<span class=\"uppercase-label\">On orphan</span> ");

        builder.OpenElement(129, "label");
        builder.AddAttribute(130, "class", "chk-row");
        builder.OpenElement(131, "input");
        builder.AddAttribute(132, "type", "radio");
        // Both radios share the per-instance group name, so the browser keeps only one checked.
        // The checked state reflects the current OrphanPolicy on each render.
        builder.AddAttribute(133, "name", "orphan-" + _radioGroup);
        builder.AddAttribute(134, "checked", Invocation.OrphanPolicy == OrphanPolicy.Block);
        // The handler ignores the event payload and sets the policy tied to this radio.
        builder.AddAttribute(135, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetPolicy(OrphanPolicy.Block)));
        builder.CloseElement();
        builder.AddMarkupContent(136, " <span>Block</span>");
        builder.CloseElement();
        builder.AddMarkupContent(137, " ");

        builder.OpenElement(138, "label");
        builder.AddAttribute(139, "class", "chk-row");
        builder.OpenElement(140, "input");
        builder.AddAttribute(141, "type", "radio");
        builder.AddAttribute(142, "name", "orphan-" + _radioGroup);
        builder.AddAttribute(143, "checked", Invocation.OrphanPolicy == OrphanPolicy.Drop);
        builder.AddAttribute(144, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetPolicy(OrphanPolicy.Drop)));
        builder.CloseElement();
        builder.AddMarkupContent(145, " <span>Drop</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns null when the key is absent. Callers either compare it with string.Equals or pass it
    /// straight through as an attribute value.
    /// </summary>
    private string GetParam(string name) => Invocation.Params.GetValueOrDefault(name);

    /// <summary>
    /// Adds or overwrites the key, so a schema field with no stored value gets one on its first
    /// edit.
    /// </summary>
    private async Task SetParam(string name, string value)
    {
        Invocation.Params[name] = value;
        await Changed();
    }

    /// <summary>
    /// A copy of the keys, so the render loop walks a fixed list rather than the live dictionary.
    /// </summary>
    private IReadOnlyList<string> FreeformKeys() => [.. Invocation.Params.Keys];

    /// <summary>
    /// Picks the first unused key from "", "key1", "key2" and so on. For example, with "" and
    /// "key1" already present, n climbs to 2 and the new row is "key2".
    /// </summary>
    private async Task AddFreeformRow()
    {
        string key = "";
        int n = 0;
        while (Invocation.Params.ContainsKey(key)) key = $"key{++n}";
        Invocation.Params[key] = "";
        await Changed();
    }

    /// <summary>
    /// Moves the value from oldKey to newKey; an unchanged key returns without raising
    /// InvocationChanged. An empty new key deletes the parameter along with its value. A new key
    /// that already exists is overwritten by the moved value, e.g. renaming "a" to "b" with
    /// {a:1,b:2} leaves {b:1}.
    /// </summary>
    private async Task RenameParam(string oldKey, string newKey)
    {
        if (string.Equals(oldKey, newKey, StringComparison.Ordinal)) return;
        string value = Invocation.Params.GetValueOrDefault(oldKey);
        Invocation.Params.Remove(oldKey);
        if (!string.IsNullOrEmpty(newKey)) Invocation.Params[newKey] = value;
        await Changed();
    }

    private async Task RemoveParam(string key)
    {
        Invocation.Params.Remove(key);
        await Changed();
    }

    /// <summary>
    /// The palette's picked id becomes the compensation action, replacing any earlier choice.
    /// </summary>
    private async Task OnPickCompensation(string id)
    {
        Invocation.CompensationActionId = id;
        await Changed();
    }

    private async Task ClearCompensation()
    {
        Invocation.CompensationActionId = null;
        await Changed();
    }

    private async Task SetPolicy(OrphanPolicy p)
    {
        Invocation.OrphanPolicy = p;
        await Changed();
    }

    /// <summary>
    /// Every mutation ends here, passing the same mutated instance back to the parent's binding.
    /// </summary>
    private Task Changed() => InvocationChanged.InvokeAsync(Invocation);

    /// <summary>
    /// Null event values become an empty string, so SetParam never stores null from a change event.
    /// </summary>
    private static string AsStr(object? v) => v?.ToString() ?? "";
}
