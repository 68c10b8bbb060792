/*
 * Shows one JSON item as a card of titled sections with optional action buttons, and routes data
 * loads and actions through a consent gate. OnInitializedAsync subscribes to the context's change
 * event and calls LoadItem. LoadItem takes the item from the plugin data source when the model
 * names one, and otherwise from the context's "selected" value. BuildRenderTree draws the consent
 * banner, the error banner and the item card from the fields _needsConsent, _actionError and
 * _item. It also always renders a ConsentGate and captures a reference to it, which HandleAction
 * and RetryWithConsent then use to run calls. Dispose removes the context subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValraVan.Inbox.Contracts;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.RegularExpressions;
using System.Web;

namespace ValraVan.UI.Components.PluginPages.Renderers;

/// <summary>
/// The render state is the loaded item plus the flags for banners and buttons; event handlers and
/// the context-change callback change it between renders.
/// </summary>
[Authorize]
public class DetailRenderer : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public string PluginName { get; set; } = "";
    [Parameter, EditorRequired] public UiDetailComponent Model { get; set; } = default!;
    [Parameter, EditorRequired] public UiScopeContext Scope { get; set; } = default!;
    [Parameter, EditorRequired] public UiPluginDataContext Context { get; set; } = default!;

    [Inject] private GfToastService Toasts { get; set; } = default!;
    [Inject] private GfLocalizer L { get; set; } = default!;

    /// <summary>
    /// The item being shown. While it is null, no card is drawn, but the banners and the
    /// ConsentGate still render. An empty array result gives a default element of kind Undefined,
    /// so the card renders with every value empty.
    /// </summary>
    private System.Text.Json.JsonElement? _item;
    /// <summary>
    /// True while an operation runs, which disables every action button.
    /// </summary>
    private bool _actionRunning;
    private string? _actionError;
    /// <summary>
    /// Set when a fetch or an action throws the consent-required exception, and cleared when the
    /// review button is pressed.
    /// </summary>
    private bool _needsConsent;
    /// <summary>
    /// Filled in by the reference capture at the end of BuildRenderTree, so it stays null until the
    /// first render completes.
    /// </summary>
    private ConsentGate? _consentGate;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_needsConsent)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "banner mb-12");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "icon");
            builder.OpenComponent<GfIcon>(4);
            builder.AddComponentParameter(5, "Name", "alert");
            builder.AddComponentParameter(6, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "flex-1");
            builder.AddContent(10, L["consent.approval_needed"]);
            builder.CloseElement();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn btn-sm");
            // The review button hides the banner and retries the data-source fetch through the
            // consent gate.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryWithConsent));
            builder.AddContent(15, L["consent.review"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_actionError is not null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "banner danger mb-12");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "icon");
            builder.OpenComponent<GfIcon>(20);
            builder.AddComponentParameter(21, "Name", "alert");
            builder.AddComponentParameter(22, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "flex-1");
            builder.AddContent(26, _actionError);
            builder.CloseElement();
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "class", "btn btn-sm btn-icon ghost");
            // Dismissing only clears the message; the event callback re-renders the component
            // afterwards.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _actionError = null; }));
            builder.OpenComponent<GfIcon>(31);
            builder.AddComponentParameter(32, "Name", "x");
            builder.AddComponentParameter(33, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_item.HasValue)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "card");
            builder.AddAttribute(36, "style", "padding:14px 16px;margin-bottom:16px");

            foreach (var section in Model.Sections)
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "style", "margin-bottom:14px");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "uppercase-label mb-6");
                builder.AddContent(41, section.Title);
                builder.CloseElement();

                // Display is compared case-insensitively. Null or any other value falls through to
                // plain text of section.Field.
                var display = section.Display?.ToLowerInvariant();
                if (display == "key-value")
                {
                    // A key-value section without fields renders only its title.
                    if (section.Fields is { Count: > 0 })
                    {
                        builder.OpenElement(42, "div");
                        builder.AddAttribute(43, "class", "card p-0");
                        foreach (var field in section.Fields)
                        {
                            builder.OpenElement(44, "div");
                            builder.AddAttribute(45, "class", "fld-row");
                            builder.OpenElement(46, "div");
                            builder.AddAttribute(47, "class", "muted");
                            // A field such as "userID" gets the label "User Id".
                            builder.AddContent(48, FormatLabel(field));
                            builder.CloseElement();
                            builder.OpenElement(50, "div");
                            builder.AddContent(51, GetPropertyString(_item.Value, field));
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                else if (display == "chips")
                {
                    // Each array element becomes a chip, and a non-array property becomes one
                    // chip. A missing property leaves the chip row empty.
                    var values = GetArrayStrings(_item.Value, section.Field);
                    builder.OpenElement(52, "div");
                    builder.AddAttribute(53, "class", "row");
                    builder.AddAttribute(54, "style", "flex-wrap:wrap;gap:4px");
                    foreach (var value in values)
                    {
                        builder.OpenElement(55, "span");
                        builder.AddAttribute(56, "class", "chip line");
                        builder.AddContent(57, value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(58, "div");
                    builder.AddAttribute(59, "style", "font-size:12px;line-height:1.5");
                    builder.AddContent(60, GetPropertyString(_item.Value, section.Field));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            if (Model.Actions is { Count: > 0 })
            {
                // Actions are filtered against the current item; if none pass, no button row is
                // drawn.
                var visibleActions = Model.Actions.Where(ShouldShowAction).ToList();
                if (visibleActions.Count > 0)
                {
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "row");
                    builder.AddAttribute(63, "style", "gap:8px;margin-top:8px;flex-wrap:wrap");
                    foreach (var act in visibleActions)
                    {
                        builder.OpenElement(64, "button");
                        // An unknown or absent color adds no extra class, so the button keeps just
                        // "btn ".
                        builder.AddAttribute(65, "class", "btn " + ParseChip(act.Color));
                        builder.AddAttribute(66, "disabled", _actionRunning);
                        // Each click handler captures its own action, because the foreach variable
                        // is fresh on every iteration.
                        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleAction(act)));
                        // When the icon name has no mapping, the button shows only its label.
                        var iconName = ResolveIconName(act.Icon);
                        if (iconName is not null)
                        {
                            builder.OpenComponent<GfIcon>(68);
                            builder.AddComponentParameter(69, "Name", iconName);
                            builder.AddComponentParameter(70, "Size", 13);
                            builder.CloseComponent();
                        }
                        builder.AddContent(71, act.Label);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // The gate is rendered whether or not an item exists, because the handlers reach it
        // through the captured reference. When it finishes an action, OnConsentActionCompleted
        // refreshes the context.
        builder.OpenComponent<ConsentGate>(72);
        builder.AddComponentParameter(73, "PluginName", PluginName);
        builder.AddComponentParameter(74, "Scope", Scope);
        builder.AddComponentParameter(75, "OnActionCompleted", EventCallback.Factory.Create(this, OnConsentActionCompleted));
        builder.AddComponentReferenceCapture(76, value => _consentGate = (ConsentGate)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The subscription made here is removed in Dispose.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Context.OnChanged += HandleContextChanged;
        await LoadItem();
    }

    /// <summary>
    /// Builds the same request as LoadItem but sends it through the consent gate. With no gate or
    /// no data source, it only hides the banner. A failed or null result leaves _item as it was.
    /// </summary>
    private async Task RetryWithConsent()
    {
        _needsConsent = false;
        if (_consentGate is null || string.IsNullOrWhiteSpace(Model.DataSource)) return;

        var parameters = new Dictionary<string, string>();
        // Only the context value named by DataSourceParam is sent, always under the key "id". For
        // example, DataSourceParam "ticketId" with a context value of 42 gives {"id":"42"}.
        if (!string.IsNullOrEmpty(Model.DataSourceParam) && Context.Has(Model.DataSourceParam))
        {
            var id = Context.Get<System.Text.Json.JsonElement>(Model.DataSourceParam);
            if (id.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                parameters["id"] = id.ToString();
        }
        var result = await _consentGate.ExecuteWithConsentAsync(Model.DataSource, parameters);
        if (result is { Success: true, Data: not null })
        {
            var root = result.Data.RootElement;
            // An array result shows its first element. An object is cloned so that it does not
            // depend on the lifetime of the returned document.
            _item = root.ValueKind == System.Text.Json.JsonValueKind.Array
                ? root.EnumerateArray().FirstOrDefault()
                : root.Clone();
        }
    }

    [Inject] private IPluginPageDataService DataService { get; set; } = default!;

    /// <summary>
    /// Chooses the item source: a fetch when DataSource is set, or else the context's "selected"
    /// value. With neither, _item stays null.
    /// </summary>
    private async Task LoadItem()
    {
        if (!string.IsNullOrWhiteSpace(Model.DataSource))
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(Model.DataSourceParam) && Context.Has(Model.DataSourceParam))
            {
                var id = Context.Get<System.Text.Json.JsonElement>(Model.DataSourceParam);
                if (id.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                    parameters["id"] = id.ToString();
            }

            try
            {
                var doc = await DataService.FetchAsync(PluginName, Model.DataSource, Scope, parameters);
                // A null document leaves _item unchanged.
                if (doc is not null)
                {
                    var root = doc.RootElement;
                    _item = root.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? root.EnumerateArray().FirstOrDefault()
                        : root.Clone();
                }
            }
            catch (PluginConsentRequiredException)
            {
                // Consent is missing: the card is hidden and the banner is shown, and the banner's
                // review button calls RetryWithConsent.
                _item = null;
                _needsConsent = true;
            }
            catch (PluginOperationFailedException ex)
            {
                // An operation failure puts the exception message in the dismissible error banner.
                _actionError = ex.Message;
                _item = null;
            }
        }
        else if (Context.Has("selected"))
        {
            // Without a data source, HandleContextChanged keeps the item in step with "selected".
            _item = Context.Get<System.Text.Json.JsonElement>("selected");
        }
    }

    /// <summary>
    /// Runs in one of two modes. If the action names a dialog, it writes context keys and returns.
    /// Otherwise it runs the action's operation.
    /// </summary>
    private async Task HandleAction(UiActionDefinition action)
    {
        // Param names the item property that is read, and ParamKey the outgoing key. For example,
        // Param "id" with ParamKey "ticketId" on {"id":7} gives {"ticketId":"7"}. When ParamKey is
        // null, the key is Param itself.
        var paramName = action.ParamKey ?? action.Param;
        string? paramValue = null;
        if (!string.IsNullOrEmpty(action.Param) && _item.HasValue)
            paramValue = GetPropertyString(_item.Value, action.Param);

        if (!string.IsNullOrEmpty(action.Dialog))
        {
            // _dialogParams is written only when both the name and the value are non-empty;
            // _openDialog is always written, and no operation runs.
            if (!string.IsNullOrEmpty(paramName) && !string.IsNullOrEmpty(paramValue))
                Context.Set("_dialogParams", new Dictionary<string, string> { [paramName] = paramValue });

            Context.Set("_openDialog", action.Dialog);
            return;
        }

        // An action with neither a dialog nor an operation does nothing.
        if (string.IsNullOrWhiteSpace(action.Operation)) return;

        // Setting the flag before the first await means the render after the synchronous part
        // shows the buttons disabled during the call.
        _actionRunning = true;
        _actionError = null;
        try
        {
            var parameters = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(paramName) && !string.IsNullOrEmpty(paramValue))
                parameters[paramName] = paramValue;

            // With a gate, a null result returns quietly with no toast and no refresh. Without a
            // gate, the fetch result is discarded and failures arrive only as exceptions.
            if (_consentGate is not null)
            {
                var result = await _consentGate.ExecuteWithConsentAsync(action.Operation, parameters);
                if (result is null)
                {
                    return;
                }
                if (!result.Success)
                {
                    // The banner text and the toast both use the localizer's message, built from
                    // the result's error code and error text.
                    _actionError = L.Error(result.ErrorCode, result.Error);
                    Toasts.Add($"{action.Label}: {_actionError}", "danger", 4500);
                    return;
                }
            }
            else
            {
                await DataService.FetchAsync(PluginName, action.Operation, Scope, parameters);
            }

            // The success toast and the refresh request are reached only when no early return
            // happened.
            Toasts.Add($"{action.Label} succeeded", "success", 4500);
            Context.RequestRefresh();
        }
        catch (PluginConsentRequiredException)
        {
            // The banner's review button later retries the model's data source, not this action.
            _needsConsent = true;
        }
        catch (PluginOperationFailedException ex)
        {
            _actionError = ex.Message;
            Toasts.Add($"{action.Label}: {ex.Message}", "danger", 4500);
        }
        finally
        {
            // Runs on early returns and exceptions too, so the buttons are always enabled again.
            _actionRunning = false;
        }
    }
    /// <summary>
    /// Called by the ConsentGate after it completes an action. It clears any stale error, asks the
    /// context to refresh and re-renders.
    /// </summary>
    private void OnConsentActionCompleted()
    {
        _actionError = null;
        Context.RequestRefresh();
        StateHasChanged();
    }

    // ── Helpers ──

    private bool ShouldShowAction(UiActionDefinition action)
    {
        // ShowWhen has the form "field=value" and is compared case-insensitively. For example,
        // "status=open" matches {"status":"Open"}. Without an item, every conditional action is
        // hidden.
        if (string.IsNullOrEmpty(action.ShowWhen)) return true;
        if (!_item.HasValue) return false;

        // The split limit of 2 keeps further '=' signs in the value: "a=b=c" compares field a with
        // "b=c". Text without '=' shows the action.
        var parts = action.ShowWhen.Split('=', 2);
        if (parts.Length != 2) return true;
        return string.Equals(GetPropertyString(_item.Value, parts[0]), parts[1], StringComparison.OrdinalIgnoreCase);
    }

    private void HandleContextChanged()
    {
        // Moves onto the component's dispatcher before changing state and calling StateHasChanged.
        // If "selected" is absent, the item is kept, but the component still re-renders.
        InvokeAsync(() =>
        {
            if (Context.Has("selected"))
                _item = Context.Get<System.Text.Json.JsonElement>("selected");
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the context from calling back into a disposed component.
    /// </summary>
    public void Dispose() => Context.OnChanged -= HandleContextChanged;

    /// <summary>
    /// String values come back without quotes, and other kinds come back as their JSON text. A
    /// blank field, a non-object element or a missing property yields an empty string. The property
    /// lookup is case-sensitive.
    /// </summary>
    private static string GetPropertyString(System.Text.Json.JsonElement element, string field)
    {
        if (string.IsNullOrWhiteSpace(field)) return string.Empty;
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object) return string.Empty;

        if (element.TryGetProperty(field, out var p))
            return p.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => p.GetString() ?? string.Empty,
                _ => p.ToString(),
            };
        return string.Empty;
    }

    /// <summary>
    /// Array elements are converted the same way as in GetPropertyString. A blank field, a
    /// non-object element or a missing property gives an empty list.
    /// </summary>
    private static List<string> GetArrayStrings(System.Text.Json.JsonElement element, string field)
    {
        if (string.IsNullOrWhiteSpace(field)) return new List<string>();
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object) return new List<string>();

        if (element.TryGetProperty(field, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Array)
            return p.EnumerateArray().Select(e => e.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => e.GetString() ?? string.Empty,
                _ => e.ToString(),
            }).ToList();

        // A present non-array property is wrapped as a single-item list.
        if (element.TryGetProperty(field, out var single))
            return new List<string> { single.ToString() };
        return new List<string>();
    }

    /// <summary>
    /// Splits camelCase, turns underscores into spaces, then title-cases the result. For example,
    /// "created_at" becomes "Created At". Lowercasing first matters because ToTitleCase leaves
    /// all-caps words such as "ID" unchanged.
    /// </summary>
    private static string FormatLabel(string field)
    {
        if (string.IsNullOrEmpty(field)) return field;
        var result = Regex.Replace(field, "([a-z])([A-Z])", "$1 $2");
        result = result.Replace('_', ' ');
        return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(result.ToLowerInvariant());
    }

    /// <summary>
    /// Maps an action color to a button class. Null or unknown colors match the discard and give an
    /// empty string.
    /// </summary>
    private static string? ParseChip(string? colorName) => colorName?.ToLowerInvariant() switch
    {
        "success" => "success",
        "error" => "danger",
        "primary" => "accent",
        _ => "",
    };

    /// <summary>
    /// Maps action icon names to GfIcon names, and several inputs share one icon. Null or unmapped
    /// names give null, which leaves the button without an icon.
    /// </summary>
    private static string? ResolveIconName(string? name) => name?.ToLowerInvariant() switch
    {
        "add" => "plus",
        "edit" => "settings",
        "delete" => "x",
        "refresh" => "refresh",
        "search" => "search",
        "download" => "external",
        "upload" => "external",
        "settings" => "settings",
        "security" => "shield",
        "check" => "check",
        "close" => "x",
        "info" => "bolt",
        "warning" => "alert",
        "error" => "alert",
        "person" => "user",
        "group" => "agent",
        "lock" => "shield",
        "dns" => "link",
        "cloud" => "external",
        "storage" => "archive",
        "link" => "link",
        "send" => "send",
        "play" => "play",
        "stop" => "x",
        _ => null,
    };
}
