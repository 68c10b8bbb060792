/*
 * Renders a plugin-defined, multi-step modal dialog and sends each step's form to the plugin data
 * service. The dialog stays hidden until the shared data context raises OnChanged with
 * "_openDialog" equal to the model's key. It then resets to step zero, fills in empty form values,
 * loads location options and clears the trigger. Submit merges the form values with
 * "_dialogParams" from the context and with values carried over from earlier responses, then runs
 * the step's operation. If the next step's condition property appears in the JSON response, the
 * dialog advances to that step; otherwise it hides and asks the context to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.PluginPages.Renderers;

[Authorize]
public class DialogRenderer : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public UiDialogComponent Model { get; set; } = null!;
    [Parameter, EditorRequired] public UiScopeContext Scope { get; set; } = null!;
    [Parameter, EditorRequired] public string PluginName { get; set; } = "";
    [Parameter, EditorRequired] public UiPluginDataContext Context { get; set; } = null!;

    [Inject] private IUiEdgeLocationService EdgeLocations { get; set; } = null!;
    [Inject] private GfLocalizer L { get; set; } = null!;
    [Inject] private IPluginPageDataService DataService { get; set; } = null!;

    /// <summary>
    /// BuildRenderTree emits nothing while this is false; only a matching trigger sets it true, and
    /// only Close or a finishing Submit set it back to false.
    /// </summary>
    private bool _visible;
    /// <summary>
    /// Index into Model.Steps. When it is at or past Count, no fields or submit button render and
    /// Submit returns at once.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Holds one entry per field key of the current step. Rendering reads it with the indexer, so
    /// every field shown must already have a key here.
    /// </summary>
    private Dictionary<string, string> _formValues = new();
    /// <summary>
    /// Builds up across steps and is cleared only on open and Close, so a third step still sees
    /// values carried from the first response.
    /// </summary>
    private Dictionary<string, string> _carryForwardValues = new();
    private string? _error;
    private bool _submitting;
    /// <summary>
    /// Location options for the current step's fields, keyed by field key; a field with no entry
    /// here falls back to its static Options.
    /// </summary>
    private Dictionary<string, List<UiEdgeLocationOption>> _dynamicOptions = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning early leaves the render tree empty, so a hidden dialog puts no markup in the
        // page.
        if (!_visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-scrim");
        // A click on the scrim closes the dialog. Stopping propagation on the inner modal keeps
        // clicks inside the dialog from reaching this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Header
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-hd");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "modal-title");
        builder.AddContent(10, Model.Title);
        builder.CloseElement();
        builder.AddMarkupContent(11, "<div class=\"spacer\"></div>");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        // RenderIcon uses three sequence numbers starting at the one passed, here 15 to 17.
        RenderIcon(builder, 15, "x", 12);
        builder.CloseElement();
        builder.CloseElement();

        // Body
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "modal-bd");
        if (_error != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "banner danger");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "icon");
            RenderIcon(builder, 25, "alert", 13);
            builder.CloseElement();
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "flex-1");
            builder.AddContent(31, _error);
            builder.CloseElement();
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-sm btn-icon ghost");
            // Dismissing the banner only nulls the error; the event callback re-renders the
            // component, which removes the banner.
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _error = null; }));
            RenderIcon(builder, 36, "x", 11);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_currentStep < Model.Steps.Count)
        {
            var currentStep = Model.Steps[_currentStep];
            if (currentStep.Message != null)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "banner");
                builder.OpenElement(41, "span");
                builder.AddAttribute(42, "class", "icon");
                RenderIcon(builder, 43, "bolt", 13);
                builder.CloseElement();
                builder.OpenElement(46, "div");
                builder.AddContent(47, currentStep.Message);
                builder.CloseElement();
                builder.CloseElement();
            }

            foreach (var field in currentStep.Fields)
                RenderField(builder, field);
        }
        builder.CloseElement();

        // Footer
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "modal-ft");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(79, "Cancel");
        builder.CloseElement();
        if (_currentStep < Model.Steps.Count)
        {
            builder.OpenElement(80, "button");
            builder.AddAttribute(81, "class", "btn accent");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // Disabled while a call is in flight, so a second click cannot run the same step's
            // operation twice.
            builder.AddAttribute(83, "disabled", _submitting);
            // The ?? binds tighter than ?:, so the label is "Submitting…" during a call and
            // otherwise the step's SubmitLabel, or "Submit" when that is null.
            builder.AddContent(84, _submitting ? "Submitting…" : Model.Steps[_currentStep].SubmitLabel ?? "Submit");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Adds a GfIcon component with its Name and Size parameters at sequence, sequence + 1 and
    /// sequence + 2.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<GfIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the field's label above a control picked by field.Type: a select, a password input,
    /// or for any other type a plain input with no type attribute.
    /// </summary>
    private void RenderField(RenderTreeBuilder builder, UiFormField field)
    {
        var key = field.Key;

        builder.OpenElement(48, "div");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "uppercase-label mb-4");
        builder.AddContent(51, field.Label);
        builder.CloseElement();

        switch (field.Type)
        {
            case "select":
                builder.OpenElement(52, "select");
                builder.AddAttribute(53, "class", "input select");
                AddValueBinding(builder, 54, key);
                // Loaded options are used only when the field names an OptionsSource and loading
                // stored a list. For example, a "locations" field whose load threw shows its
                // static Options, or just the blank option when Options is null.
                if (!string.IsNullOrEmpty(field.OptionsSource) && _dynamicOptions.TryGetValue(key, out var options))
                {
                    // The leading empty option matches the "" each value starts with, so nothing
                    // is preselected.
                    builder.OpenElement(59, "option");
                    builder.AddAttribute(60, "value");
                    builder.CloseElement();
                    foreach (var option in options)
                    {
                        builder.OpenElement(56, "option");
                        // The option's value is the BridgeId and its text the DisplayName, so the
                        // id is what gets submitted; offline bridges stay selectable but carry a
                        // label.
                        builder.AddAttribute(57, "value", option.BridgeId);
                        builder.AddContent(58, option.Online ? option.DisplayName : option.DisplayName + " (offline)");
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.OpenElement(59, "option");
                    builder.AddAttribute(60, "value");
                    builder.CloseElement();
                    foreach (var option in field.Options ?? new List<string>())
                    {
                        builder.OpenElement(61, "option");
                        builder.AddAttribute(62, "value", option);
                        builder.AddContent(63, option);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                break;

            case "password":
                builder.OpenElement(64, "input");
                builder.AddAttribute(65, "class", "input");
                builder.AddAttribute(66, "type", "password");
                AddValueBinding(builder, 67, key);
                builder.CloseElement();
                break;

            default:
                builder.OpenElement(69, "input");
                builder.AddAttribute(70, "class", "input");
                AddValueBinding(builder, 71, key);
                builder.CloseElement();
                break;
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Hand-written two-way binding: the value comes from _formValues[key] and onchange writes back
    /// through a binder. The indexer throws for a key that was never seeded, which is why
    /// InitFormValues must run for the current step before it renders.
    /// </summary>
    private void AddValueBinding(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(_formValues[key], culture: null));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(
            this, value => _formValues[key] = value!, _formValues[key], culture: null));
        // Tells the renderer that the element's value is updated by this binding, so it keeps the
        // live DOM value in step with the stored one.
        builder.SetUpdatesAttributeName("value");
    }

    protected override void OnInitialized()
    {
        // Every change to the shared context re-checks the trigger; Dispose removes this handler.
        Context.OnChanged += CheckDialogTrigger;
        InitFormValues();
    }

    private void CheckDialogTrigger()
    {
        // Check if a dialog should open
        _ = InvokeAsync(async () =>
        {
            var openKey = Context.Get<string>("_openDialog");
            // Every dialog instance sees every change; only the one whose non-empty Key equals the
            // requested key opens.
            if (!string.IsNullOrEmpty(openKey) && !string.IsNullOrEmpty(Model.Key) && openKey == Model.Key)
            {
                _visible = true;
                _currentStep = 0;
                _carryForwardValues.Clear();
                // Runs after _currentStep is reset, so the seeded keys belong to the first step.
                InitFormValues();
                await LoadDynamicOptionsAsync();
                // Clearing the trigger keeps later change notifications from reopening the dialog
                // after it closes.
                Context.Set("_openDialog", null);
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Rebuilds option lists for the current step only, and only for fields whose OptionsSource is
    /// "locations". A failed load leaves that field without an entry. This runs only when the
    /// dialog opens.
    /// </summary>
    private async Task LoadDynamicOptionsAsync()
    {
        _dynamicOptions.Clear();

        if (_currentStep >= Model.Steps.Count) return;

        var step = Model.Steps[_currentStep];
        foreach (var field in step.Fields)
        {
            if (field.OptionsSource == "locations")
            {
                try
                {
                    var locations = await EdgeLocations.GetBridgeOptionsAsync();
                    _dynamicOptions[field.Key] = locations.ToList();
                }
                catch
                {
                }
            }
        }
    }

    private void InitFormValues()
    {
        // A fresh dictionary drops the previous step's keys. TryAdd keeps a single entry when two
        // fields share a key.
        _formValues = new();
        if (_currentStep < Model.Steps.Count)
        {
            var step = Model.Steps[_currentStep];
            foreach (var f in step.Fields)
                _formValues.TryAdd(f.Key, "");
        }
    }

    private async Task Submit()
    {
        if (_currentStep >= Model.Steps.Count) return;
        _submitting = true;
        _error = null;

        var step = Model.Steps[_currentStep];
        // A copy, so that merging parameters does not change the bound form values.
        var paramValues = new Dictionary<string, string>(_formValues);

        // Inject dialog context params
        if (Context.Has("_dialogParams"))
        {
            var dialogParams = Context.Get<Dictionary<string, string>>("_dialogParams");
            if (dialogParams != null)
                foreach (var kv in dialogParams)
                    paramValues.TryAdd(kv.Key, kv.Value);
        }

        foreach (var kv in _carryForwardValues)
            paramValues.TryAdd(kv.Key, kv.Value);

        try
        {
            var result = await DataService.ExecuteAsync(
                PluginName, step.Operation, Scope, paramValues);

            if (!result.Success)
            {
                // The localized text is worked out for every code, but the four consent codes use
                // the fixed messages below instead.
                var localized = L.Error(result.ErrorCode, result.Error);
                _error = result.ErrorCode switch
                {
                    "CONSENT_REQUIRED" => "This operation requires consent approval. Please configure consent rules to 'Allow' or 'AllowOtp' for this operation.",
                    "CONSENT_OTP_CHALLENGE" => "OTP verification required. A code has been sent to your email — complete verification in the Inbox.",
                    "CONSENT_OTP_FAILED" => "OTP verification failed. Please try again.",
                    "CONSENT_DENIED" => "This operation has been blocked by a consent rule.",
                    _ => !string.IsNullOrEmpty(localized) ? localized : "Operation failed"
                };
                // Stays on the same step with the banner shown; the finally block still clears
                // _submitting.
                return;
            }

            // Parse response and extract carry-forward values
            var responseJson = result.Data;

            // Check if there's a next step
            var nextStepIndex = _currentStep + 1;
            // Advancing needs both a response body and a next step; otherwise the submit counts as
            // completion.
            if (responseJson != null && nextStepIndex < Model.Steps.Count)
            {
                var nextStep = Model.Steps[nextStepIndex];
                // A next step with a null Condition is never entered; the dialog completes
                // instead.
                if (nextStep.Condition != null)
                {
                    // The next step applies when the response has the property named by the condition
                    var condParts = nextStep.Condition.Replace("response.", "");
                    // TryGetProperty throws InvalidOperationException when the root is not a JSON
                    // object; the catch below turns that into the error banner.
                    if (responseJson.RootElement.TryGetProperty(condParts, out var _))
                    {
                        // Carry forward the specified fields from this response
                        if (nextStep.CarryForward != null)
                        {
                            foreach (var cf in nextStep.CarryForward)
                            {
                                var cfField = cf.Replace("response.", "");
                                if (responseJson.RootElement.TryGetProperty(cfField, out var val))
                                {
                                    // For a JSON string ToString gives the bare text, and for
                                    // other kinds the raw JSON, so {"id": 42} carries "42".
                                    _carryForwardValues[cfField] = val.ToString();
                                }
                            }
                        }

                        // Moving on only re-seeds the form values; carried values stay for the
                        // steps that follow.
                        _currentStep = nextStepIndex;
                        InitFormValues();
                        return;
                    }
                }
            }

            // No more steps or condition not met — done
            _visible = false;
            Context.RequestRefresh();
        }
        catch (Exception ex)
        {
            // Exceptions from the service or from reading the JSON show their message in the
            // banner instead of leaving the component.
            _error = ex.Message;
        }
        finally
        {
            _submitting = false;
        }
    }

    /// <summary>
    /// Resets the step and the carried values; the form values are seeded again the next time the
    /// dialog opens.
    /// </summary>
    private void Close()
    {
        _visible = false;
        _currentStep = 0;
        _carryForwardValues.Clear();
    }

    public void Dispose()
    {
        // Unsubscribes so the shared context stops calling back into a disposed component.
        Context.OnChanged -= CheckDialogTrigger;
    }
}
