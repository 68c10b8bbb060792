/*
 * Drives a server-side Blazor editor through a load, edit and save cycle. OnParametersSetAsync
 * fingerprints the plugin, data source and fetch parameters, and only when that fingerprint
 * changes does LoadDescriptorAsync fetch and deserialize the descriptor. SeedModel then rebuilds
 * the model and the two binding dictionaries. Input events go through the Set* methods, which
 * update the binding (what the control shows) and the model (what gets saved), and raise the
 * touched flag. SaveAsync builds either a full-form or a diff payload and sends it through the
 * captured consent gate or straight to the data service. HandleSaveResultAsync then reloads or
 * maps the error into banners and per-field messages that BuildRenderTree reads back.
 */
namespace ValraVan.UI.Kit;

using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// GENERIC do-everything editor — the single renderer a pack's structured-editor page
/// drops in. It reads a backend-served <see cref="EditorDescriptor"/> (groups → fields,
/// each field's editor control computed server-side), renders every field with the
/// control matching its <see cref="EditorField.EditorKind"/>, keeps an in-memory
/// <see cref="StructuredEditorModel"/>, and on save posts the changed values back
/// (or, with <see cref="WholeFormSubmit"/>, the full form to <see cref="SubmitOp"/>).
///
///   - the SAVE OPERATION comes from <see cref="UiPageComponent.RefreshTargets"/>; if absent,
///     it falls back to replacing "edit_view" with "apply_edits" in the DataSource.
///   - numeric input is parsed with <see cref="UserDecimal"/> and sent to the server in
///     InvariantCulture; a value that does not parse blocks the save.
///
/// OCC (optimistic concurrency) + per-action CONSENT: dirty state tracked, OCC_CONFLICT
/// shown as a reload banner, and every save routed through <see cref="ConsentGate"/>.
/// </summary>
[StructuredEditorRenderer.InteractiveServerRenderMode]
public class StructuredEditorRenderer : ComponentBase
{
    /// <summary>
    /// Its EnsureResolvedAsync is awaited only on the load path; it also supplies the save button
    /// captions and the localized fallback save-error text.
    /// </summary>
    [Inject] private GfLocalizer L { get; set; } = null!;
    /// <summary>
    /// Part of the load fingerprint, so a new value triggers a fresh fetch on the next parameter
    /// set.
    /// </summary>
    [Parameter, EditorRequired] public string PluginName { get; set; } = "";
    /// <summary>
    /// Supplies DataSource (the fetch operation), DataSourceParam (the id parameter name, "id" when
    /// empty) and RefreshTargets (the explicit save operation).
    /// </summary>
    [Parameter, EditorRequired] public UiStructuredEditorComponent Component { get; set; } = null!;
    /// <summary>
    /// Passed unchanged to the fetch, to direct saves and to the consent gate.
    /// </summary>
    [Parameter, EditorRequired] public UiScopeContext Scope { get; set; } = null!;
    /// <summary>
    /// Read only in BuildFetchParameters, for the id, scopeId and locale values sent with the
    /// fetch.
    /// </summary>
    [Parameter, EditorRequired] public UiPluginDataContext Context { get; set; } = null!;
    /// <summary>
    /// Raised with a variant key when a non-active variant button is clicked. The click itself
    /// reloads nothing here; a reload happens only if the resulting parameters change the load
    /// fingerprint.
    /// </summary>
    [Parameter] public EventCallback<string> OnDimensionChange { get; set; }
    /// <summary>
    /// When true, SaveAsync sends every field value as formJson to SubmitOp instead of sending only
    /// the changed values to the apply-edits operation. SubmitOp must then be non-blank, or the
    /// save stops with an error banner.
    /// </summary>
    [Parameter] public bool WholeFormSubmit { get; set; }
    [Parameter] public string? SubmitOp { get; set; }
    /// <summary>
    /// Performs the descriptor fetch and, while no consent gate has been captured, the save call as
    /// well.
    /// </summary>
    [Inject] private IPluginPageDataService DataService { get; set; } = null!;

    /// <summary>
    /// Used both to deserialize the descriptor and to serialize the editsJson and formJson
    /// payloads, so JSON is read and written with camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Null until the first successful load. A fetch that returns nothing or throws leaves the
    /// previous descriptor in place; only a null deserialization result replaces it with null.
    /// </summary>
    private EditorDescriptor? _descriptor;
    // Active group tab for a paged (multi-group) editor; null = auto "General" (the
    // ungrouped fields) when such fields exist, else the first group. Never read
    // directly — go through ActiveGroupKey/SetActiveGroup; switching tabs leaves the
    // model and the bindings untouched, so this is a pure presentation filter.
    private string? _activeGroupKey;
    /// <summary>
    /// Seeded from the descriptor; Diff, FullFormValues, EntityId and BaseVersion on it supply the
    /// save payload. The Set* methods return early while it is null.
    /// </summary>
    private StructuredEditorModel? _model;
    /// <summary>
    /// Kept apart from the model, so an unparseable number still shows exactly what was typed while
    /// the model keeps its last accepted value.
    /// </summary>
    private Dictionary<string, string> _stringBindings = new(); // code → control-friendly string form (input state, not the model)
    private Dictionary<string, HashSet<string>> _multiBindings = new(); // code → checked values, for multi-valued fields
    /// <summary>
    /// Cleared at the start of every load and of every save attempt that gets past the
    /// invalid-number check. Each entry is rendered as a red line above the matching field's input.
    /// </summary>
    private Dictionary<string, string> _fieldErrors = new(); // fieldCode → message (server validation or number refusal)
    // Numeric fields whose CURRENT input text fails UserDecimal.TryParse — the live input
    // refusal. The model never stores such a value; a save is blocked while any field here
    // is unresolved. Cleared per-field the moment a fixed value parses.
    private readonly HashSet<string> _invalidNumbers = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by LoadDescriptorAsync on any failure and cleared when each load starts. While it is set
    /// and no descriptor exists, the Loading placeholder is suppressed.
    /// </summary>
    private string? _loadError;
    private string? _saveError;
    /// <summary>
    /// Raised only by an OCC_CONFLICT save result. It is reset at the start of each load and save,
    /// or by the banner's close button.
    /// </summary>
    private bool _occConflict;
    /// <summary>
    /// True from just after the invalid-number check until SaveAsync's finally block. While true it
    /// disables the save button and swaps its caption.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set by the component reference capture in BuildRenderTree, so it stays null until the first
    /// render completes. Until then SaveAsync calls the data service directly.
    /// </summary>
    private ConsentGate? _consentGate;
    /// <summary>
    /// Set by every field setter and by ResetField. Cleared by SeedModel, and by a diff save that
    /// finds no changes.
    /// </summary>
    private bool _touched; // user edited since the last load/save — drives the dirty guard
    /// <summary>
    /// Assigned only after a successful seed. If the first load fails, the descriptor stays null,
    /// so every later parameter set retries the fetch.
    /// </summary>
    private string? _loadedKey;  // fingerprint of the (plugin|dataSource|params) the loaded descriptor came from

    // ---- Group tabs ----

    private void SetActiveGroup(string? key)
    {
        // Null selects the synthetic General tab. Unsaved edits on a tab that is now hidden remain
        // in the model and go out with the next Diff or full-form save.
        _activeGroupKey = key;
    }

    /// <summary>
    /// Only groups that own at least one field become tabs, ordered by Sort. Example: A (Sort 2), B
    /// (Sort 1) and an empty C (Sort 0) yield [B, A]. Recomputed on every access from the current
    /// descriptor.
    /// </summary>
    private List<EditorGroup> TabGroups => _descriptor is not null
        ? _descriptor.Groups.OrderBy(g => g.Sort).Where(g => _descriptor.Fields.Any(f => f.GroupKey == g.Key)).ToList()
        : new List<EditorGroup>();

    /// <summary>
    /// True when any field has a null or empty GroupKey; those fields make up the synthetic General
    /// tab.
    /// </summary>
    private bool HasUngroupedFields => _descriptor is not null && _descriptor.Fields.Any(f => string.IsNullOrEmpty(f.GroupKey));

    /// <summary>
    /// Tabs appear as soon as a single group owns a field, even if it is the only group.
    /// </summary>
    private bool TabsActive => TabGroups.Count > 0;

    /// <summary>
    /// Resolves which tab is shown; null means General. With no stored pick: if ungrouped fields
    /// exist the result is null (General), otherwise it is the first TabGroups key. A stored pick
    /// is returned as it is.
    /// </summary>
    private string? ActiveGroupKey
    {
        get
        {
            // Without tabs there is no active group; the render path then shows every group card
            // and every ungrouped field.
            if (!TabsActive)
            {
                return null;
            }

            if (_activeGroupKey is not null)
            {
                return _activeGroupKey;
            }

            // TabsActive was checked above, so TabGroups[0] exists here.
            return HasUngroupedFields ? null : TabGroups[0].Key;
        }
    }

    /// <summary>
    /// Dirty means touched, not different: typing a value and then typing the original back still
    /// counts as dirty until a reload re-seeds, or a diff save finds nothing to send.
    /// </summary>
    private bool IsDirty => _touched;

    /// <summary>
    /// Exposes to the host the same flag that drives the dirty guard and disables the variant
    /// buttons.
    /// </summary>
    public bool HasUnsavedEdits => IsDirty;

    // ---- Loading ----

    private string BuildLoadKey()
    {
        // Joins plugin, data source and fetch parameters into one string. Example:
        // "plugin|ops.edit_view|id=42&locale=en". A change to any part makes the next parameter
        // set re-fetch.
        return $"{PluginName}|{Component.DataSource}|{string.Join("&", BuildFetchParameters().Select(kv => kv.Key + "=" + kv.Value))}";
    }

    /// <summary>
    /// Blazor calls this on every parameter set, including parent re-renders. The fingerprint check
    /// stops those calls from re-fetching and re-seeding, which would wipe unsaved edits.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_descriptor is not null && string.Equals(_loadedKey, BuildLoadKey(), StringComparison.Ordinal))
        {
            return;
        }

        // Runs only when a load is needed, never on the skipped path.
        await L.EnsureResolvedAsync(CancellationToken.None);
        await LoadDescriptorAsync();
    }

    /// <summary>
    /// Shared by the first load, the Reload button, the consent-gate completion callback and a
    /// successful save. It clears every banner, field error and number refusal first, so a reload
    /// discards stale messages even when it then fails.
    /// </summary>
    private async Task LoadDescriptorAsync()
    {
        _loadError = null;
        _occConflict = false;
        _saveError = null;
        _fieldErrors.Clear();
        _invalidNumbers.Clear();

        // Checked before any network call. Without a descriptor, this banner is then the only
        // content besides the dirty guard and the consent gate.
        if (string.IsNullOrWhiteSpace(Component.DataSource))
        {
            _loadError = "StructuredEditorRenderer: Component.DataSource (edit_view operation) is not configured.";
            return;
        }

        try
        {
            var parameters = BuildFetchParameters();
            // CancellationToken.None means the fetch is not cancelled, even if the component goes
            // away while it is in flight.
            var document = await DataService.FetchAsync(PluginName, Component.DataSource, Scope, parameters, CancellationToken.None);
            if (document is null)
            {
                _loadError = "No data returned by the edit_view operation.";
                return;
            }

            // Re-reads the root element's raw JSON as an EditorDescriptor with camelCase names.
            // System.Text.Json's defaults skip unknown properties.
            _descriptor = JsonSerializer.Deserialize<EditorDescriptor>(document.RootElement.GetRawText(), CamelCase);
            if (_descriptor is null)
            {
                _loadError = "Could not deserialize the editor descriptor.";
                return;
            }

            // Seeding replaces the model and both binding maps, so any unsaved edits are discarded
            // at this point.
            SeedModel(_descriptor);
            // Recorded only after the seed, so the key describes the descriptor that was actually
            // seeded.
            _loadedKey = BuildLoadKey();
        }
        catch (Exception ex)
        {
            // Any exception from the fetch or from deserialization ends as a banner showing the
            // exception message as it is.
            _loadError = "Failed to load editor: " + ex.Message;
        }
    }

    /// <summary>
    /// Collects the id under DataSourceParam (default "id"), plus scopeId and locale. Example: a
    /// context holding id 7 and locale "de", with an empty DataSourceParam, yields {id: "7",
    /// locale: "de"}.
    /// </summary>
    private Dictionary<string, string> BuildFetchParameters()
    {
        var parameters = new Dictionary<string, string>();
        var idParam = string.IsNullOrEmpty(Component.DataSourceParam) ? "id" : Component.DataSourceParam;

        if (Context.Has(idParam))
        {
            // Only an Undefined id is filtered out. Other kinds are sent as their
            // JsonElement.ToString text, so the number 42 becomes "42".
            var idValue = Context.Get<JsonElement>(idParam);
            if (idValue.ValueKind != JsonValueKind.Undefined)
            {
                parameters[idParam] = idValue.ToString();
            }
        }

        if (Context.Has("scopeId"))
        {
            var scopeId = Context.Get<JsonElement>("scopeId");
            // Null and Undefined are skipped, and an empty text is skipped after conversion, so an
            // empty scopeId is not sent.
            if (scopeId.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            {
                var text = scopeId.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    parameters["scopeId"] = text;
                }
            }
        }

        if (Context.Has("locale"))
        {
            var locale = Context.Get<JsonElement>("locale");
            if (locale.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            {
                var text = locale.ToString();
                if (!string.IsNullOrEmpty(text))
                {
                    parameters["locale"] = text;
                }
            }
        }

        return parameters;
    }

    /// <summary>
    /// Rebuilds the model and both binding maps from one descriptor and clears the touched flag. It
    /// is called only after a successful deserialization.
    /// </summary>
    private void SeedModel(EditorDescriptor descriptor)
    {
        _model = StructuredEditorModel.Seed(descriptor);
        _touched = false;
        _stringBindings.Clear();
        _multiBindings.Clear();

        foreach (var field in descriptor.Fields)
        {
            // Multi-valued fields seed a set from Values, preferring ValueOptionId over ValueText
            // and dropping empty results. Example: entries {ValueOptionId "red"}, {ValueText
            // "blue"} and one with neither seed {red, blue}.
            if (field.Multi)
            {
                var selected = new HashSet<string>(StringComparer.Ordinal);
                if (field.Values is not null)
                {
                    foreach (var entry in field.Values)
                    {
                        var value = entry.ValueOptionId ?? entry.ValueText ?? string.Empty;
                        if (!string.IsNullOrEmpty(value))
                        {
                            selected.Add(value);
                        }
                    }
                }

                _multiBindings[field.Code] = selected;
            }
            else
            {
                // Scalar fields seed their control text from the single Value; see
                // ExtractScalarString for how non-string kinds become text.
                _stringBindings[field.Code] = ExtractScalarString(field.Value);
            }
        }
    }

    // ---- Saving ----

    private async Task SaveAsync()
    {
        // Nothing can be saved before a descriptor has been seeded.
        if (_model is null)
        {
            return;
        }

        // This check runs before the state reset below, so the refused fields keep their messages
        // alongside the banner.
        if (_invalidNumbers.Count > 0)
        {
            // Names the offending fields by label; for example, with Weight and Price refused, the
            // banner lists "Weight, Price". The generic text is used only when no descriptor field
            // matches the refused codes.
            var labels = _descriptor?.Fields.Where(f => _invalidNumbers.Contains(f.Code)).Select(f => f.Label).ToList() ?? new List<string>();
            _saveError = labels.Count > 0
                ? "Fix the numbers in " + string.Join(", ", labels) + " first — what is on screen is not what would be saved."
                : "Fix the highlighted numbers first — what is on screen is not what would be saved.";
            return;
        }

        // The save is in flight from here. The finally block clears _saving on every exit,
        // including the early returns below.
        _saving = true;
        _saveError = null;
        _occConflict = false;
        // Old server messages are dropped before the new result arrives, so only the latest
        // attempt's errors show.
        _fieldErrors.Clear();

        try
        {
            // Stops a whole-form save that has no target before anything is sent; the finally
            // block still resets _saving.
            if (WholeFormSubmit && string.IsNullOrWhiteSpace(SubmitOp))
            {
                _saveError = "WholeFormSubmit requires SubmitOp to be set.";
                return;
            }

            PluginPageResult result;
            // Full-form path: the id, every value as camelCase formJson, and the model's
            // BaseVersion go out together. An OCC_CONFLICT result then surfaces as the reload
            // banner.
            if (WholeFormSubmit && !string.IsNullOrWhiteSpace(SubmitOp))
            {
                // Uses the same id parameter name as the fetch, so load and save address the
                // entity the same way.
                var idParam = string.IsNullOrEmpty(Component.DataSourceParam) ? "id" : Component.DataSourceParam;
                var formValues = _model.FullFormValues();
                var parameters = new Dictionary<string, string>
                {
                    [idParam] = _model.EntityId,
                    ["formJson"] = JsonSerializer.Serialize(formValues, CamelCase),
                    ["baseVersion"] = _model.BaseVersion,
                };

                if (_consentGate is not null)
                {
                    // A null result from the gate ends the save here without any result handling;
                    // the reload after a gated action comes from OnConsentActionCompleted.
                    var gated = await _consentGate.ExecuteWithConsentAsync(SubmitOp, parameters);
                    if (gated is null)
                    {
                        return;
                    }

                    result = gated;
                }
                else
                {
                    result = await DataService.ExecuteAsync(PluginName, SubmitOp, Scope, parameters, null, null, CancellationToken.None);
                }
            }
            else
            {
                // Diff path: only the values the model reports as changed are sent.
                var changes = _model.Diff();
                // When Diff reports no changes, no request is made and the touched flag is
                // cleared, which also silences the dirty guard.
                if (changes.Count == 0)
                {
                    _touched = false;
                    return;
                }

                // Resolved on each save, so a change to RefreshTargets or DataSource takes effect
                // on the next click.
                var operation = ResolveApplyEditsOperation();
                if (string.IsNullOrWhiteSpace(operation))
                {
                    _saveError = "StructuredEditorRenderer: apply_edits operation is not configured.";
                    return;
                }

                var idParam = string.IsNullOrEmpty(Component.DataSourceParam) ? "id" : Component.DataSourceParam;
                // Same shape as the full-form path, except that the payload key is editsJson and
                // it holds only the Diff result.
                var parameters = new Dictionary<string, string>
                {
                    [idParam] = _model.EntityId,
                    ["baseVersion"] = _model.BaseVersion,
                    ["editsJson"] = JsonSerializer.Serialize(changes, CamelCase),
                };

                if (_consentGate is not null)
                {
                    var gated = await _consentGate.ExecuteWithConsentAsync(operation, parameters);
                    if (gated is null)
                    {
                        return;
                    }

                    result = gated;
                }
                else
                {
                    result = await DataService.ExecuteAsync(PluginName, operation, Scope, parameters, null, null, CancellationToken.None);
                }
            }

            // Reached only when a result exists; every early return above skips result handling.
            await HandleSaveResultAsync(result);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so the save button is
            // always re-enabled.
            _saving = false;
        }
    }

    /// <summary>
    /// On success it reloads, which re-seeds the model from the server and clears the touched flag.
    /// Failures are routed by ErrorCode to the conflict banner, the field errors, nothing (the
    /// consent codes) or the general save banner.
    /// </summary>
    private async Task HandleSaveResultAsync(PluginPageResult result)
    {
        if (result.Success)
        {
            // If this reload fails, the old descriptor stays on screen under a load banner,
            // although the save itself has already succeeded.
            await LoadDescriptorAsync();
            return;
        }

        switch (result.ErrorCode)
        {
            // Only raises the banner. The edits stay in the model until Reload re-seeds and
            // discards them.
            case "OCC_CONFLICT":
                _occConflict = true;
                break;
            case "VALIDATION_FAILED":
                ParseValidationErrors(result.ErrorData, result.Error);
                break;
            case "CONSENT_REQUIRED":
            case "CONSENT_OTP_CHALLENGE":
            case "CONSENT_DENIED":
                // handled by the consent gate
                break;
            default:
                // Any other code goes to the localizer together with the server message. An empty
                // localized string falls back to "Save failed.".
                var message = L.Error(result.ErrorCode, result.Error);
                _saveError = message.Length > 0 ? message : "Save failed.";
                break;
        }
    }

    /// <summary>
    /// Known field codes come from the current descriptor, or an empty set when none is loaded.
    /// Per-field messages from the parser go under their inputs, and its banner text replaces
    /// _saveError.
    /// </summary>
    private void ParseValidationErrors(JsonDocument? errorData, string? errorMessage)
    {
        var knownCodes = _descriptor?.Fields.Select(f => f.Code).ToHashSet(StringComparer.Ordinal)
                         ?? new HashSet<string>(StringComparer.Ordinal);
        var errors = EditorErrorParser.Parse(errorData, knownCodes, errorMessage);
        foreach (var (code, message) in errors.FieldErrors)
        {
            // Indexed assignment means a repeated code keeps the message reported last.
            _fieldErrors[code] = message;
        }

        _saveError = errors.BannerMessage;
    }

    /// <summary>
    /// Passed to the consent gate as OnActionCompleted. The reload runs on the component's
    /// dispatcher through InvokeAsync and then requests a render explicitly, because the callback
    /// returns before the reload finishes.
    /// </summary>
    private void OnConsentActionCompleted()
    {
        // The task is discarded so the callback returns at once; LoadDescriptorAsync turns its own
        // failures into _loadError.
        _ = InvokeAsync(async () =>
        {
            await LoadDescriptorAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A non-blank RefreshTargets wins. Otherwise a DataSource ending in edit_view, in any case,
    /// has that suffix swapped: "catalog.Edit_View" becomes "catalog.apply_edits". Anything else
    /// yields null, and SaveAsync shows a configuration banner.
    /// </summary>
    private string? ResolveApplyEditsOperation()
    {
        if (!string.IsNullOrWhiteSpace(Component.RefreshTargets))
        {
            return Component.RefreshTargets;
        }

        var dataSource = Component.DataSource;
        if (!string.IsNullOrWhiteSpace(dataSource) && dataSource.EndsWith("edit_view", StringComparison.OrdinalIgnoreCase))
        {
            // Cuts exactly the suffix length (9 characters), so only the trailing part changes.
            return dataSource.Substring(0, dataSource.Length - "edit_view".Length) + "apply_edits";
        }

        return null;
    }

    // ---- Field setters ----

    private void SetStringField(string code, string raw)
    {
        // Stores the raw text in the binding and, for non-empty text, a JSON string element in the
        // model. Empty text stores null, so clearing a box clears the value rather than saving an
        // empty string.
        if (_model is null)
        {
            return;
        }

        _touched = true;
        _stringBindings[code] = raw;
        // Encoding the text and then parsing it yields a standalone JSON string element; Clone
        // makes it independent of the parsed document.
        JsonElement? value = !string.IsNullOrEmpty(raw)
            ? JsonDocument.Parse($"\"{JsonEncodedText.Encode(raw)}\"").RootElement.Clone()
            : null;
        _model.Set(code, value);
    }

    /// <summary>
    /// Three outcomes. Parseable text stores a number and clears the field's refusal. Empty text
    /// stores null. Any other text only records a refusal and leaves the model at its previous
    /// value, which blocks saving.
    /// </summary>
    private void SetNumberField(string code, string raw)
    {
        if (_model is null)
        {
            return;
        }

        _touched = true;
        _stringBindings[code] = raw;

        // Parsing is tried first, so empty text reaches the next branch only if TryParse rejects
        // it.
        if (UserDecimal.TryParse(raw, out var number))
        {
            _invalidNumbers.Remove(code);
            _fieldErrors.Remove(code);
            // Invariant formatting keeps a decimal point whatever the server culture, so 1234.5 is
            // written as 1234.5 and never as 1234,5 before it becomes a JSON number.
            var element = JsonDocument.Parse(number.ToString(CultureInfo.InvariantCulture)).RootElement.Clone();
            _model.Set(code, element);
            return;
        }

        if (string.IsNullOrEmpty(raw))
        {
            _invalidNumbers.Remove(code);
            _fieldErrors.Remove(code);
            _model.Set(code, null);
            return;
        }

        // The binding already holds the refused text, so the input keeps showing it. The message
        // stays until the text parses, is cleared, or the field is reset.
        _invalidNumbers.Add(code);
        _fieldErrors[code] = UserDecimal.RefusalMessage(raw);
    }

    /// <summary>
    /// Writes lowercase text to the binding and a JSON boolean to the model; the checkbox reads its
    /// state back from the binding on each render.
    /// </summary>
    private void SetBoolField(string code, bool value)
    {
        if (_model is null)
        {
            return;
        }

        _touched = true;
        // The binding uses lowercase "true"/"false". The checkbox render compares against "true"
        // ignoring case, so seeded "True" also reads as checked.
        _stringBindings[code] = value ? "true" : "false";
        var element = JsonDocument.Parse(value ? "true" : "false").RootElement.Clone();
        _model.Set(code, element);
    }

    /// <summary>
    /// Updates the field's set in place, then writes the whole set to the model as JSON strings.
    /// The model receives the complete selection on each click, not a delta.
    /// </summary>
    private void SetMultiCheckbox(string code, string optionValue, bool isChecked)
    {
        if (_model is null)
        {
            return;
        }

        _touched = true;
        // A field without a seeded set, for instance one not marked Multi but rendered as
        // multiselect, gets a fresh set on its first click.
        if (!_multiBindings.TryGetValue(code, out var selected))
        {
            selected = new HashSet<string>(StringComparer.Ordinal);
            _multiBindings[code] = selected;
        }

        if (isChecked)
        {
            selected.Add(optionValue);
        }
        else
        {
            selected.Remove(optionValue);
        }

        var elements = selected
            .Select(v => JsonDocument.Parse($"\"{JsonEncodedText.Encode(v)}\"").RootElement.Clone())
            .ToList();
        _model.SetMulti(code, elements);
    }

    /// <summary>
    /// Asks the model to reset the field and empties the control: a Multi field gets an empty set,
    /// a scalar field an empty string. The touched flag is raised, so the dirty guard treats a
    /// reset like an edit.
    /// </summary>
    private void ResetField(string code)
    {
        _model?.Reset(code);
        _touched = true;
        // Dropping the refusal here also unblocks a save that an invalid number in this field was
        // holding back.
        _invalidNumbers.Remove(code);
        _fieldErrors.Remove(code);

        if (_descriptor is not null)
        {
            var field = _descriptor.Fields.FirstOrDefault(f => f.Code == code);
            if (field is not null)
            {
                if (field.Multi)
                {
                    _multiBindings[code] = new HashSet<string>(StringComparer.Ordinal);
                    return;
                }

                _stringBindings[code] = string.Empty;
            }
        }
    }

    /// <summary>
    /// Turns a seeded value into control text. No value gives "". A JSON string gives its unquoted
    /// content. Other kinds give their ToString text, so the number 3.50 gives "3.50" and true
    /// gives "True".
    /// </summary>
    private static string ExtractScalarString(JsonElement? element)
    {
        if (!element.HasValue)
        {
            return string.Empty;
        }

        if (element.Value.ValueKind != JsonValueKind.String)
        {
            return element.Value.ToString();
        }

        return element.Value.GetString() ?? string.Empty;
    }

    // Flattens a parent/child option list into depth-first order (siblings sorted by
    // label); options whose parent is missing or cyclic are appended as roots.
    private static List<(EditorOption Option, int Depth)> FlattenOptionTree(IReadOnlyList<EditorOption> options)
    {
        // Children are indexed by parent value. Walk adds a node only the first time its value is
        // seen, so duplicates and cycles stop the recursion. Example: A, B (parent A), C (parent
        // B) and D (parent Z) give A@0, B@1, C@2, D@0.
        var byParent = options
            .Where(o => !string.IsNullOrEmpty(o.Parent))
            .GroupBy(o => o.Parent)
            .ToDictionary(g => g.Key, g => g.ToList());
        var result = new List<(EditorOption Option, int Depth)>();
        // The default string equality is ordinal and case-sensitive, so values differing only in
        // case count as distinct nodes.
        var seen = new HashSet<string>();

        void Walk(EditorOption node, int depth)
        {
            if (!seen.Add(node.Value))
            {
                return;
            }

            result.Add((node, depth));
            if (byParent.TryGetValue(node.Value, out var children))
            {
                foreach (var child in children.OrderBy(g => g.Label ?? g.Value, StringComparer.OrdinalIgnoreCase))
                {
                    Walk(child, depth + 1);
                }
            }
        }

        foreach (var root in options.Where(o => string.IsNullOrEmpty(o.Parent)).OrderBy(o => o.Label ?? o.Value, StringComparer.OrdinalIgnoreCase))
        {
            Walk(root, 0);
        }

        // A second pass picks up nodes that no root reaches, in their original list order. Each
        // starts at depth 0 with whatever subtree is still unseen below it.
        foreach (var option in options)
        {
            if (!seen.Contains(option.Value))
            {
                Walk(option, 0);
            }
        }

        return result;
    }

    // ---- Rendering ----

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Renders in order: the load, conflict and save banners, the dirty guard, then the editor
        // body or a Loading placeholder. The consent gate is rendered on every path, so its
        // reference is captured even while loading or after a load error.
        if (_loadError is not null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "banner danger mb-12");
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "icon");
            __builder.OpenComponent<GfIcon>(4);
            __builder.AddComponentParameter(5, "Name", "alert");
            __builder.AddComponentParameter(6, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "flex-1");
            __builder.AddContent(10, _loadError);
            __builder.CloseElement();
            __builder.OpenElement(12, "button");
            __builder.AddAttribute(13, "class", "btn btn-sm btn-icon ghost");
            // Dismissing only hides the message; it does not retry the load.
            __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _loadError = null; }));
            __builder.OpenComponent<GfIcon>(15);
            __builder.AddComponentParameter(16, "Name", "x");
            __builder.AddComponentParameter(17, "Size", 11);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_occConflict)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "banner warn mb-12");
            __builder.OpenElement(20, "span");
            __builder.AddAttribute(21, "class", "icon");
            __builder.OpenComponent<GfIcon>(22);
            __builder.AddComponentParameter(23, "Name", "alert");
            __builder.AddComponentParameter(24, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "<div class=\"flex-1\">This record was changed underneath you — reload to pick up the new version (your edits are discarded).</div>");
            __builder.OpenElement(27, "button");
            __builder.AddAttribute(28, "class", "btn btn-sm ghost");
            // Reload re-fetches and re-seeds, which discards the unsaved edits, as the banner text
            // warns.
            __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDescriptorAsync));
            __builder.AddContent(30, "Reload");
            __builder.CloseElement();
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "class", "btn btn-sm btn-icon ghost");
            __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _occConflict = false; }));
            __builder.OpenComponent<GfIcon>(35);
            __builder.AddComponentParameter(36, "Name", "x");
            __builder.AddComponentParameter(37, "Size", 11);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_saveError is not null)
        {
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "banner danger mb-12");
            __builder.OpenElement(40, "span");
            __builder.AddAttribute(41, "class", "icon");
            __builder.OpenComponent<GfIcon>(42);
            __builder.AddComponentParameter(43, "Name", "alert");
            __builder.AddComponentParameter(44, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "flex-1");
            __builder.AddContent(48, _saveError);
            __builder.CloseElement();
            __builder.OpenElement(50, "button");
            __builder.AddAttribute(51, "class", "btn btn-sm btn-icon ghost");
            __builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _saveError = null; }));
            __builder.OpenComponent<GfIcon>(53);
            __builder.AddComponentParameter(54, "Name", "x");
            __builder.AddComponentParameter(55, "Size", 11);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Rendered even before a descriptor exists; it gets the current touched flag on each
        // render.
        __builder.OpenComponent<GfDirtyGuard>(56);
        __builder.AddComponentParameter(57, "Dirty", IsDirty);
        __builder.AddComponentParameter(58, "Message", "You have unsaved changes — save them (or reload) before leaving.");
        __builder.AddComponentParameter(59, "BannerStyle", "margin-bottom:12px");
        __builder.CloseComponent();

        if (_descriptor is not null && _model is not null)
        {
            // ---- Variant-dimension switcher ----
            // Picking a value hands the new dim to the host, which re-fetches the descriptor
            // under it. A single value renders no switcher at all.
            if (_descriptor.VariantDim is { Values.Count: > 1 } dim)
            {
                __builder.OpenElement(60, "div");
                __builder.AddAttribute(61, "class", "row");
                __builder.AddAttribute(62, "style", "gap:6px;align-items:center;margin-bottom:12px;flex-wrap:wrap");
                foreach (var variant in dim.Values)
                {
                    // The current variant is shown as the accent button and is disabled, so it
                    // cannot be picked again.
                    var active = variant.Key == dim.Current;
                    // Peers are disabled while the form has unsaved edits: a dim switch would
                    // silently drop them.
                    __builder.OpenElement(63, "button");
                    __builder.AddAttribute(64, "class", "btn btn-sm " + (active ? "accent" : "ghost"));
                    // The lambda captures this iteration's variant, so each button reports its own
                    // key.
                    __builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDimensionChange.InvokeAsync(variant.Key)));
                    __builder.AddAttribute(66, "disabled", active || IsDirty);
                    // A null title drops the attribute, so the hint appears only on peer buttons
                    // while the form is dirty.
                    __builder.AddAttribute(67, "title", IsDirty && !active ? "Save your changes before switching" : null);
                    __builder.AddContent(68, variant.Label);
                    if (variant.State is not null)
                    {
                        __builder.OpenElement(69, "span");
                        __builder.AddAttribute(70, "class", "chip muted");
                        __builder.AddAttribute(71, "style", "font-size:10px;margin-left:4px");
                        __builder.AddContent(72, variant.State);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // ---- Group tabs — presentation paging only; decides which group's fields
            // are rendered below. Editors without groups render every field as before.
            if (TabsActive)
            {
                __builder.OpenElement(73, "div");
                __builder.AddAttribute(74, "class", "row");
                __builder.AddAttribute(75, "style", "gap:4px;margin-bottom:10px;flex-wrap:wrap");
                if (HasUngroupedFields)
                {
                    // Synthetic "General" tab — the fields with an empty GroupKey; only
                    // present when there actually are ungrouped fields.
                    __builder.OpenElement(76, "button");
                    // Read through ActiveGroupKey, so General is highlighted by default when
                    // ungrouped fields exist and no tab has been picked.
                    __builder.AddAttribute(77, "class", "btn btn-sm " + (ActiveGroupKey is null ? "accent" : "ghost"));
                    __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveGroup(null)));
                    __builder.AddContent(79, "General");
                    __builder.CloseElement();
                }
                foreach (var tabGroup in TabGroups)
                {
                    // Copied to a local so that each click handler captures its own group's key.
                    var key = tabGroup.Key;
                    __builder.OpenElement(80, "button");
                    __builder.AddAttribute(81, "class", "btn btn-sm " + (ActiveGroupKey == key ? "accent" : "ghost"));
                    __builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveGroup(key)));
                    __builder.AddContent(83, tabGroup.Label);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            // ---- Grouped fields (sectioned) — one card per group, cells laid out in a
            // .field-grid; a cell spans ColumnSpan columns (default 1). With tabs active,
            // only the active group's card is rendered.
            foreach (var group in TabGroups.Where(g => !TabsActive || ActiveGroupKey == g.Key))
            {
                // Within a card, fields follow their Sort value.
                var groupFields = _descriptor.Fields.Where(f => f.GroupKey == group.Key).OrderBy(f => f.Sort).ToList();
                if (groupFields.Count == 0)
                {
                    continue;
                }

                __builder.OpenElement(84, "div");
                __builder.AddAttribute(85, "class", "card");
                __builder.AddAttribute(86, "style", "padding:14px 16px;margin-bottom:16px");
                __builder.OpenElement(87, "div");
                __builder.AddAttribute(88, "class", "uppercase-label mb-10");
                __builder.AddContent(89, group.Label);
                __builder.CloseElement();
                __builder.OpenElement(91, "div");
                __builder.AddAttribute(92, "class", "field-grid");
                foreach (var field in groupFields)
                {
                    __builder.OpenElement(93, "div");
                    __builder.AddAttribute(94, "class", "field-cell");
                    // A ColumnSpan of 1 or less becomes 1; ColumnSpan 3 yields "grid-column: span
                    // 3".
                    __builder.AddAttribute(95, "style", "grid-column: span " + (field.ColumnSpan > 1 ? field.ColumnSpan : 1));
                    __builder.OpenElement(96, "div");
                    __builder.AddAttribute(97, "class", "fld-label-row");
                    __builder.AddAttribute(98, "style", "display:flex;align-items:center;gap:6px;margin-bottom:4px");
                    __builder.OpenElement(99, "div");
                    __builder.AddAttribute(100, "class", "uppercase-label");
                    __builder.AddContent(101, field.Label);
                    __builder.CloseElement();
                    // The inherited cue needs both a "derived" origin and a non-empty source
                    // label.
                    if (field.Provenance?.Origin == "derived" && !string.IsNullOrEmpty(field.Provenance.SourceLabel))
                    {
                        // inline cue that this cell's value is inherited from another source
                        __builder.OpenElement(102, "span");
                        __builder.AddAttribute(103, "class", "chip muted fs-10");
                        __builder.AddContent(104, "inherited from ");
                        __builder.AddContent(105, field.Provenance.SourceLabel);
                        __builder.CloseElement();
                    }
                    if (field.Provenance?.Resettable ?? false)
                    {
                        // On non-editable fields the reset button stays visible but disabled.
                        var isLocked = !field.Editable;
                        __builder.OpenElement(106, "button");
                        __builder.AddAttribute(107, "class", "btn btn-sm btn-icon ghost");
                        __builder.AddAttribute(108, "title", "Reset to inherited");
                        __builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetField(field.Code)));
                        __builder.AddAttribute(110, "disabled", isLocked);
                        __builder.OpenComponent<GfIcon>(111);
                        __builder.AddComponentParameter(112, "Name", "refresh");
                        __builder.AddComponentParameter(113, "Size", 11);
                        __builder.CloseComponent();
                        __builder.CloseElement();
                    }
                    if (field.State is not null)
                    {
                        __builder.OpenElement(114, "span");
                        __builder.AddAttribute(115, "class", "chip muted fs-10");
                        __builder.AddContent(116, field.State);
                        __builder.CloseElement();
                    }
                    // Every non-editable field in a group gets this chip; the ungrouped cell
                    // layout below has no such chip.
                    if (!field.Editable)
                    {
                        __builder.AddMarkupContent(117, "<span class=\"chip muted fs-10\" title=\"Variant axis — values are managed in the Variants tab\">axis · Variants</span>");
                    }
                    __builder.CloseElement();
                    // Shows either a server validation message or a number refusal, whichever was
                    // written last for this code.
                    if (_fieldErrors.TryGetValue(field.Code, out var fieldError))
                    {
                        __builder.OpenElement(118, "div");
                        __builder.AddAttribute(119, "class", "fld-error");
                        __builder.AddAttribute(120, "style", "color:var(--danger-text);font-size:11px;margin-bottom:4px");
                        __builder.AddContent(121, fieldError);
                        __builder.CloseElement();
                    }
                    // The control comes from a separate fragment, so its sequence numbers start
                    // again at 0 for each field.
                    __builder.AddContent(122, RenderFieldInput(field));
                    // Shown read-only under the input and never written to the model.
                    if (field.ReferenceValue is not null)
                    {
                        __builder.OpenElement(123, "div");
                        __builder.AddAttribute(124, "class", "fld-reference");
                        __builder.AddAttribute(125, "style", "display:flex;align-items:center;gap:4px;margin-top:3px;opacity:0.6;font-size:11px");
                        __builder.AddMarkupContent(126, "<span class=\"uppercase-label\" style=\"font-size:9px\">reference</span>");
                        __builder.OpenElement(127, "span");
                        __builder.AddContent(128, field.ReferenceValue.Value);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Ungrouped fields (no GroupKey) — on a paged editor they render only while the
            // synthetic "General" tab is active; without tabs they always render.
            foreach (var field in (!TabsActive || ActiveGroupKey is null) ? _descriptor.Fields.Where(f => string.IsNullOrEmpty(f.GroupKey)).OrderBy(f => f.Sort) : Enumerable.Empty<EditorField>())
            {
                // Ungrouped cells repeat the grouped cell layout, but with no card, no column-span
                // style and no axis chip.
                __builder.OpenElement(129, "div");
                __builder.AddAttribute(130, "class", "field-cell");
                __builder.OpenElement(131, "div");
                __builder.AddAttribute(132, "class", "fld-label-row");
                __builder.AddAttribute(133, "style", "display:flex;align-items:center;gap:6px;margin-bottom:4px");
                __builder.OpenElement(134, "div");
                __builder.AddAttribute(135, "class", "uppercase-label");
                __builder.AddContent(136, field.Label);
                __builder.CloseElement();
                if (field.Provenance?.Origin == "derived" && !string.IsNullOrEmpty(field.Provenance.SourceLabel))
                {
                    __builder.OpenElement(137, "span");
                    __builder.AddAttribute(138, "class", "chip muted fs-10");
                    __builder.AddContent(139, "inherited from ");
                    __builder.AddContent(140, field.Provenance.SourceLabel);
                    __builder.CloseElement();
                }
                if (field.Provenance?.Resettable ?? false)
                {
                    var isLocked = !field.Editable;
                    __builder.OpenElement(141, "button");
                    __builder.AddAttribute(142, "class", "btn btn-sm btn-icon ghost");
                    __builder.AddAttribute(143, "title", "Reset to inherited");
                    __builder.AddAttribute(144, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResetField(field.Code)));
                    __builder.AddAttribute(145, "disabled", isLocked);
                    __builder.OpenComponent<GfIcon>(146);
                    __builder.AddComponentParameter(147, "Name", "refresh");
                    __builder.AddComponentParameter(148, "Size", 11);
                    __builder.CloseComponent();
                    __builder.CloseElement();
                }
                if (field.State is not null)
                {
                    __builder.OpenElement(149, "span");
                    __builder.AddAttribute(150, "class", "chip muted fs-10");
                    __builder.AddContent(151, field.State);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                if (_fieldErrors.TryGetValue(field.Code, out var fieldError))
                {
                    __builder.OpenElement(152, "div");
                    __builder.AddAttribute(153, "class", "fld-error");
                    __builder.AddAttribute(154, "style", "color:var(--danger-text);font-size:11px;margin-bottom:4px");
                    __builder.AddContent(155, fieldError);
                    __builder.CloseElement();
                }
                __builder.AddContent(156, RenderFieldInput(field));
                if (field.ReferenceValue is not null)
                {
                    __builder.OpenElement(157, "div");
                    __builder.AddAttribute(158, "class", "fld-reference");
                    __builder.AddAttribute(159, "style", "display:flex;align-items:center;gap:4px;margin-top:3px;opacity:0.6;font-size:11px");
                    __builder.AddMarkupContent(160, "<span class=\"uppercase-label\" style=\"font-size:9px\">reference</span>");
                    __builder.OpenElement(161, "span");
                    __builder.AddContent(162, field.ReferenceValue.Value);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.OpenElement(163, "div");
            __builder.AddAttribute(164, "class", "row");
            __builder.AddAttribute(165, "style", "gap:8px;margin-top:8px");
            __builder.OpenElement(166, "button");
            __builder.AddAttribute(167, "class", "btn accent");
            // Disabled while _saving is true, so a second click cannot start an overlapping save.
            __builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            __builder.AddAttribute(169, "disabled", _saving);
            __builder.AddContent(170, _saving ? L["action.saving"] : L["action.save"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (_loadError is null)
        {
            // Shown only while no descriptor and model are present and no load error is set.
            __builder.AddMarkupContent(171, "<div class=\"muted\" style=\"padding:8px\">Loading…</div>");
        }

        // Sits outside the descriptor check, so the gate is mounted whether or not the form is.
        __builder.OpenComponent<ConsentGate>(172);
        __builder.AddComponentParameter(173, "PluginName", PluginName);
        __builder.AddComponentParameter(174, "Scope", Scope);
        __builder.AddComponentParameter(175, "OnActionCompleted", EventCallback.Factory.Create(this, OnConsentActionCompleted));
        // Capture fills _consentGate once this render completes; before that, SaveAsync calls the
        // data service directly.
        __builder.AddComponentReferenceCapture(176, value => _consentGate = (ConsentGate)value);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Picks the control by EditorKind; a null or unrecognised kind gets a plain text input.
    /// Text-like controls write through SetStringField, numeric ones through SetNumberField, the
    /// checkbox through SetBoolField, and multiselect through SetMultiCheckbox.
    /// </summary>
    private RenderFragment RenderFieldInput(EditorField field) => builder =>
    {
        var code = field.Code;
        var disabled = !field.Editable;

        // ToLowerInvariant makes "Measure" and "measure" reach the same case.
        switch (field.EditorKind?.ToLowerInvariant())
        {
            case "richtext":
                builder.OpenElement(0, "textarea");
                builder.AddAttribute(1, "class", "input");
                builder.AddAttribute(2, "rows", "8");
                builder.AddAttribute(3, "style", "resize:vertical;min-height:120px;font-family:inherit");
                builder.AddAttribute(4, "placeholder", "Markdown supported");
                builder.AddAttribute(5, "disabled", disabled);
                builder.AddAttribute(6, "value", _stringBindings.GetValueOrDefault(code, ""));
                // oninput fires on every keystroke, so the model and the touched flag update
                // before the field loses focus.
                builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStringField(code, e.Value?.ToString() ?? "")));
                builder.CloseElement();
                return;

            // Same numeric handling as "number"; the unit is plain text beside the input and is
            // not part of the value.
            case "measure":
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "row");
                builder.AddAttribute(2, "style", "gap:6px;align-items:center");
                builder.OpenElement(3, "input");
                builder.AddAttribute(4, "type", "text");
                builder.AddAttribute(5, "class", "input");
                // A text input with a decimal keyboard hint rather than type=number, so the raw
                // text, even text UserDecimal refuses, reaches SetNumberField and stays visible.
                builder.AddAttribute(6, "inputmode", "decimal");
                builder.AddAttribute(7, "disabled", disabled);
                builder.AddAttribute(8, "value", _stringBindings.GetValueOrDefault(code, ""));
                builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNumberField(code, e.Value?.ToString() ?? "")));
                builder.CloseElement();
                if (!string.IsNullOrEmpty(field.Unit))
                {
                    builder.OpenElement(10, "span");
                    builder.AddAttribute(11, "class", "text-dim");
                    builder.AddAttribute(12, "style", "white-space:nowrap");
                    builder.AddContent(13, field.Unit);
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;

            case "treeselect":
                builder.OpenElement(0, "select");
                builder.AddAttribute(1, "class", "input select");
                builder.AddAttribute(2, "disabled", disabled);
                builder.AddAttribute(3, "value", _stringBindings.GetValueOrDefault(code, ""));
                builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStringField(code, e.Value?.ToString() ?? "")));
                builder.OpenElement(5, "option");
                builder.AddAttribute(6, "value", "");
                builder.AddContent(7, "— select —");
                builder.CloseElement();
                // Each tree level is indented by three non-breaking spaces plus a corner marker,
                // so depth 2 shows six spaces and then "└ Label".
                foreach (var (option, depth) in FlattenOptionTree(field.Options ?? Array.Empty<EditorOption>()))
                {
                    builder.OpenElement(8, "option");
                    builder.AddAttribute(9, "value", option.Value);
                    builder.AddContent(10, new string('\u00A0', depth * 3) + (depth > 0 ? "└ " : "") + (option.Label ?? option.Value));
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;

            case "number":
                builder.OpenElement(0, "input");
                builder.AddAttribute(1, "type", "text");
                builder.AddAttribute(2, "class", "input");
                builder.AddAttribute(3, "inputmode", "decimal");
                builder.AddAttribute(4, "disabled", disabled);
                builder.AddAttribute(5, "value", _stringBindings.GetValueOrDefault(code, ""));
                builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetNumberField(code, e.Value?.ToString() ?? "")));
                builder.CloseElement();
                return;

            case "bool":
                // A missing binding defaults to unchecked, and the comparison ignores case.
                var isChecked = string.Equals(_stringBindings.GetValueOrDefault(code, "false"), "true", StringComparison.OrdinalIgnoreCase);
                builder.OpenElement(0, "input");
                builder.AddAttribute(1, "type", "checkbox");
                builder.AddAttribute(2, "checked", isChecked);
                builder.AddAttribute(3, "disabled", disabled);
                // A bool event value is taken as the checked state; any other value counts as
                // unchecked.
                builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetBoolField(code, e.Value is bool b && b)));
                builder.CloseElement();
                return;

            case "date":
                builder.OpenElement(0, "input");
                builder.AddAttribute(1, "type", "date");
                builder.AddAttribute(2, "class", "input");
                builder.AddAttribute(3, "disabled", disabled);
                // Shows the bound text, whether seeded or last typed; the picked date is saved
                // through SetStringField as a JSON string.
                builder.AddAttribute(4, "value", _stringBindings.GetValueOrDefault(code, ""));
                builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStringField(code, e.Value?.ToString() ?? "")));
                builder.CloseElement();
                return;

            case "select":
                builder.OpenElement(0, "select");
                builder.AddAttribute(1, "class", "input select");
                builder.AddAttribute(2, "disabled", disabled);
                builder.AddAttribute(3, "value", _stringBindings.GetValueOrDefault(code, ""));
                builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStringField(code, e.Value?.ToString() ?? "")));
                builder.OpenElement(5, "option");
                builder.AddAttribute(6, "value", "");
                builder.AddContent(7, "— select —");
                builder.CloseElement();
                // Unlike treeselect, options keep descriptor order and get no indentation.
                foreach (var option in field.Options ?? Array.Empty<EditorOption>())
                {
                    builder.OpenElement(8, "option");
                    builder.AddAttribute(9, "value", option.Value);
                    builder.AddContent(10, option.Label ?? option.Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;

            case "swatch":
                // The swatch that matches the bound value gets the accent border; a click stores
                // that option's value as the field's string.
                var selectedValue = _stringBindings.GetValueOrDefault(code, "");
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "row");
                builder.AddAttribute(2, "style", "flex-wrap:wrap;gap:6px");
                foreach (var option in field.Options ?? Array.Empty<EditorOption>())
                {
                    var optVal = option.Value;
                    var border = optVal == selectedValue ? "2px solid var(--accent)" : "2px solid transparent";
                    builder.OpenElement(3, "button");
                    builder.AddAttribute(4, "class", "btn btn-sm btn-icon ghost");
                    builder.AddAttribute(5, "style", "border:" + border + ";padding:2px");
                    builder.AddAttribute(6, "disabled", disabled);
                    builder.AddAttribute(7, "title", option.Label ?? option.Value);
                    builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => SetStringField(code, optVal)));
                    // An option without a swatch colour renders as an empty button that still
                    // shows its label as a tooltip.
                    if (!string.IsNullOrEmpty(option.Swatch))
                    {
                        builder.OpenElement(9, "span");
                        builder.AddAttribute(10, "style", "display:inline-block;width:18px;height:18px;border-radius:3px;background:" + option.Swatch);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;

            case "multiselect":
                // A field with no seeded set renders all boxes unchecked; the fallback set is not
                // stored.
                var checkedValues = _multiBindings.GetValueOrDefault(code, new HashSet<string>());
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "style", "display:flex;flex-direction:column;gap:4px");
                foreach (var (option, depth) in FlattenOptionTree(field.Options ?? Array.Empty<EditorOption>()))
                {
                    var optVal = option.Value;
                    var optionChecked = checkedValues.Contains(optVal);
                    builder.OpenElement(2, "label");
                    // Indented by 18 pixels per tree level.
                    builder.AddAttribute(3, "style", $"display:flex;align-items:center;gap:6px;cursor:pointer;padding-left:{depth * 18}px");
                    builder.OpenElement(4, "input");
                    builder.AddAttribute(5, "type", "checkbox");
                    builder.AddAttribute(6, "checked", optionChecked);
                    builder.AddAttribute(7, "disabled", disabled);
                    builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetMultiCheckbox(code, optVal, e.Value is bool b && b)));
                    builder.CloseElement();
                    builder.AddContent(9, option.Label ?? option.Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;

            // Handles text and any missing or unrecognised kind.
            default:
                builder.OpenElement(0, "input");
                builder.AddAttribute(1, "class", "input");
                builder.AddAttribute(2, "disabled", disabled);
                builder.AddAttribute(3, "value", _stringBindings.GetValueOrDefault(code, ""));
                builder.AddAttribute(4, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetStringField(code, e.Value?.ToString() ?? "")));
                builder.CloseElement();
                return;
        }
    };

    /// <summary>
    /// The attribute on the class applies the InteractiveServer render mode, so the component's
    /// event handlers run on the server over its interactive connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
