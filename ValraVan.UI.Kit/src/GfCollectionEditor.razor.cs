/*
 * Shows one collection that belongs to an entity as a list, with a modal dialog to add, edit and
 * end rows, a confirmation before removal, and a way to reveal sensitive fields row by row.
 * LoadAsync reads a CollectionDescriptor through the view operation and seeds the shared
 * CollectionEditorModel, which is the baseline the dialog's edits are diffed against. Opening the
 * dialog reseeds that model and sets _draftRowId, the row every input reads and writes.
 * SaveRowAsync and AskRemove turn the model's diff into a change list, and ApplyAsync sends it to
 * one apply operation, through the ConsentGate when one has been captured. A successful apply
 * closes the dialog and reloads; a refusal is explained field by field.
 */
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace ValraVan.UI.Kit;

/// <summary>
/// A plain ComponentBase whose markup is built by hand in BuildRenderTree, so every visible state
/// is decided by the private fields below at each render.
/// </summary>
public class GfCollectionEditor : ComponentBase
{
    /// <summary>
    /// Passed unchanged to every data-service call and to the ConsentGate, so view, lookup, reveal
    /// and apply all run under the same scope.
    /// </summary>
    [Parameter, EditorRequired] public UiScopeContext Scope { get; set; } = default!;
    /// <summary>
    /// Raised only after a successful apply, and only once the reload that follows it has finished.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private GfLocalizer L { get; set; } = default!;
    [Inject] private IPluginPageDataService DataService { get; set; } = default!;

    [Parameter, EditorRequired] public string PluginName { get; set; } = "";
    [Parameter, EditorRequired] public string EntityId { get; set; } = "";
    [Parameter, EditorRequired] public string Collection { get; set; } = "";
    /// <summary>
    /// Used only by LoadAsync to read the descriptor that drives the whole list.
    /// </summary>
    [Parameter, EditorRequired] public string ViewOp { get; set; } = "";
    /// <summary>
    /// The fallback apply operation, used only when the loaded descriptor names no ApplyOp of its
    /// own.
    /// </summary>
    [Parameter, EditorRequired] public string ApplyOp { get; set; } = "";
    /// <summary>
    /// The input key under which EntityId is sent to the view and apply operations, so plugins with
    /// their own naming can be served.
    /// </summary>
    [Parameter] public string EntityIdParam { get; set; } = "id";
    /// <summary>
    /// The input key under which a row's id is sent to the reveal operation.
    /// </summary>
    [Parameter] public string RowIdParam { get; set; } = "rowId";
    [Parameter] public string Icon { get; set; } = "list";

    /// <summary>
    /// Null while a load is running or after it failed; the render shows a skeleton for null and a
    /// retry banner when _loadError is set.
    /// </summary>
    private CollectionDescriptor? _descriptor;
    /// <summary>
    /// The draft state of the dialog. It is reseeded from _descriptor on every load, dialog open,
    /// dialog close and removal, so staged changes from one dialog never carry into the next.
    /// </summary>
    private readonly CollectionEditorModel _model = new();
    /// <summary>
    /// Filled in by reference capture during rendering, so it stays null until the first render has
    /// finished.
    /// </summary>
    private ConfirmDialog? _confirmDialog;
    private ConsentGate? _consentGate;
    /// <summary>
    /// When set, the whole list is replaced by a banner with a Retry button.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// A list-level message, shown above the rows and cleared by dismissing it or by the next load
    /// or apply.
    /// </summary>
    private string? _error;
    /// <summary>
    /// A message shown inside the dialog; refusals go here while the dialog is open.
    /// </summary>
    private string? _dialogError;
    /// <summary>
    /// True while an apply or reveal is in flight; it disables every action button and makes
    /// SaveRowAsync and RevealAsync return early.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// The EntityId and Collection pair of the last load, joined by a vertical bar.
    /// </summary>
    private string? _loadedFor;
    private bool _dialogOpen;
    /// <summary>
    /// Null when adding; otherwise the id of the existing row the dialog edits or ends.
    /// </summary>
    private string? _editingRowId;
    /// <summary>
    /// The row the dialog's inputs are bound to: the id StageAdd returns for a new row, or the
    /// edited row's own id. Cell and SetCell do nothing while it is null.
    /// </summary>
    private string? _draftRowId;
    /// <summary>
    /// In ending mode the dialog shows only the end column and saves with an "end" row operation.
    /// </summary>
    private bool _ending;
    private string _endingSummary = "";
    // A transient notice about a lookup (truncated results, a search that failed). Shown in the
    // dialog but stamped with its own provenance so a later save's own error is never displaced
    // by a notice that arrived afterwards.
    private string? _lookupNotice;

    /// <summary>
    /// Builds the list area first, then the dialog, then the ConfirmDialog and ConsentGate, which
    /// are always rendered so their references exist.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The three list states exclude each other: failed load with retry, loading skeleton, or
        // the loaded list.
        if (_loadError is not null)
        {
            builder.OpenComponent<GfBanner>(0);
            builder.AddComponentParameter(1, "Message", _loadError);
            builder.CloseComponent();
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", "btn btn-sm mt-8");
            // Retry calls LoadAsync directly, bypassing the key check in OnParametersSetAsync that
            // would otherwise skip an unchanged entity and collection.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.OpenComponent<GfIcon>(6);
            builder.AddComponentParameter(7, "Name", "refresh");
            builder.AddComponentParameter(8, "Size", 12);
            builder.CloseComponent();
            builder.AddContent(9, " Retry");
            builder.CloseElement();
        }
        else if (_descriptor is null)
        {
            builder.AddMarkupContent(10, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else
        {
            builder.OpenComponent<GfBanner>(11);
            // The banner always gets _error, even when it is null; dismissing it clears the field.
            builder.AddComponentParameter(12, "Message", _error);
            builder.AddComponentParameter(13, "OnDismiss", EventCallback.Factory.Create(this, () => { _error = null; }));
            builder.CloseComponent();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row mb-8");
            builder.AddAttribute(16, "style", "gap:8px;align-items:center;flex-wrap:wrap");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "uppercase-label flex-1");
            builder.AddContent(19, _descriptor.Label);
            builder.CloseElement();
            // The add button appears only when the descriptor allows adding, and it is disabled
            // while a write is in flight.
            if (_descriptor.CanAdd)
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "class", "btn btn-sm accent");
                builder.AddAttribute(22, "disabled", _saving);
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAdd));
                builder.OpenComponent<GfIcon>(24);
                builder.AddComponentParameter(25, "Name", "plus");
                builder.AddComponentParameter(26, "Size", 12);
                builder.CloseComponent();
                builder.AddContent(27, " ");
                builder.AddContent(28, L["action.add"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (_descriptor.Rows.Count == 0)
            {
                builder.OpenComponent<GfEmptyState>(29);
                builder.AddComponentParameter(30, "Icon", Icon);
                // The localized empty message has the collection label formatted into its first
                // placeholder.
                builder.AddComponentParameter(31, "Message", string.Format(L["collection.empty"], _descriptor.Label));
                builder.AddComponentParameter(32, "Hint", L["collection.empty_hint"]);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "card p-0");
                // Each row shows a summary line, an optional "ended" chip and a detail line, then
                // the actions its state and the descriptor allow.
                foreach (var row in _descriptor.Rows)
                {
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "row");
                    builder.AddAttribute(37, "style", "gap:8px;align-items:center;padding:8px 12px;border-bottom:1px solid var(--divider);flex-wrap:wrap");

                    builder.OpenElement(38, "div");
                    builder.AddAttribute(39, "class", "flex-1");
                    builder.AddAttribute(40, "style", "min-width:0");
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "style", "font-size:12.5px");
                    builder.AddContent(43, Summary(row));
                    if (row.State == "ended")
                        builder.AddMarkupContent(44, "<span class=\"chip muted fs-10 ml-8\">ended</span>");
                    builder.CloseElement();
                    // An empty detail string renders no second line at all.
                    var detail = Detail(row);
                    if (detail is { Length: > 0 })
                    {
                        builder.OpenElement(45, "div");
                        builder.AddAttribute(46, "class", "muted fs-11 truncate");
                        builder.AddContent(47, detail);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // An "unavailable" row gets a fixed chip and no reveal; a "masked" row gets a
                    // Reveal button only when the descriptor declares a reveal operation.
                    if (row.State == "unavailable")
                    {
                        builder.AddMarkupContent(48, "<span class=\"chip muted fs-10\" title=\"The person was erased; the key that could read this is destroyed.\">erased</span>");
                    }
                    else if (_descriptor.RevealOp is { Length: > 0 } && row.State == "masked")
                    {
                        builder.OpenElement(49, "button");
                        builder.AddAttribute(50, "class", "btn btn-sm ghost");
                        builder.AddAttribute(51, "disabled", _saving);
                        // The lambda captures this row, so each button reveals only its own row.
                        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevealAsync(row)));
                        builder.OpenComponent<GfIcon>(53);
                        builder.AddComponentParameter(54, "Name", "eye");
                        builder.AddComponentParameter(55, "Size", 11);
                        builder.CloseComponent();
                        builder.AddMarkupContent(56, " Reveal");
                        builder.CloseElement();
                    }

                    // Edit, End and Remove each need both their operation listed in RowOps and the
                    // row marked Editable.
                    if (_descriptor.RowOps.Contains("update") && row.Editable)
                    {
                        builder.OpenElement(57, "button");
                        builder.AddAttribute(58, "class", "btn btn-sm ghost");
                        builder.AddAttribute(59, "disabled", _saving);
                        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(row)));
                        builder.AddContent(61, "Edit");
                        builder.CloseElement();
                    }

                    if (_descriptor.RowOps.Contains("end") && row.Editable)
                    {
                        builder.OpenElement(62, "button");
                        builder.AddAttribute(63, "class", "btn btn-sm ghost");
                        builder.AddAttribute(64, "disabled", _saving);
                        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEnd(row)));
                        builder.AddContent(66, "End");
                        builder.CloseElement();
                    }

                    if (_descriptor.RowOps.Contains("remove") && row.Editable)
                    {
                        builder.OpenElement(67, "button");
                        builder.AddAttribute(68, "class", "btn btn-sm btn-icon ghost");
                        builder.AddAttribute(69, "title", "Remove");
                        builder.AddAttribute(70, "disabled", _saving);
                        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRemove(row)));
                        builder.OpenComponent<GfIcon>(72);
                        builder.AddComponentParameter(73, "Name", "x");
                        builder.AddComponentParameter(74, "Size", 11);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // The dialog needs a descriptor, so it vanishes while a reload has cleared _descriptor.
        // The local copy is read by the column filter below.
        if (_dialogOpen && _descriptor is not null)
        {
            var descriptor = _descriptor;

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "modal-scrim");
            // Clicking the scrim closes the dialog, which also discards the draft through
            // CloseDialog's reseed.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "modal");
            // Stops clicks inside the modal from bubbling to the scrim and closing it.
            builder.AddEventStopPropagationAttribute(80, "onclick", true);

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "modal-hd");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "modal-title");
            builder.AddContent(85, DialogTitle);
            builder.CloseElement();
            builder.AddMarkupContent(86, "<div class=\"spacer\"></div>");
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", "btn btn-sm btn-icon ghost");
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.OpenComponent<GfIcon>(90);
            builder.AddComponentParameter(91, "Name", "x");
            builder.AddComponentParameter(92, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "modal-bd");
            builder.AddAttribute(96, "style", "max-height:min(64vh, 560px);overflow-y:auto");
            builder.OpenComponent<GfBanner>(97);
            builder.AddComponentParameter(98, "Message", _dialogError);
            builder.AddComponentParameter(99, "OnDismiss", EventCallback.Factory.Create(this, () => { _dialogError = null; }));
            builder.CloseComponent();

            // In ending mode an explanation names the row by its summary before the end date
            // field.
            if (_ending)
            {
                builder.OpenElement(100, "p");
                builder.AddAttribute(101, "class", "muted fs-12 mb-8");
                builder.AddMarkupContent(102, "“");
                builder.AddContent(103, _endingSummary);
                builder.AddMarkupContent(104, "” stays on the record as history. Only its validity ends.");
                builder.CloseElement();
            }

            // Ending mode shows only the EndField column; add and edit show every other column.
            // With columns role, from and until and EndField "until", ending shows only until,
            // while editing shows role and from.
            foreach (var column in descriptor.Columns.Where(c => _ending ? c.Code == descriptor.EndField : c.Code != descriptor.EndField))
            {
                // A withheld cell is decided by the model for the draft row and renders a chip in
                // place of an input.
                var withheld = _draftRowId is not null && _model.IsCellWithheld(_draftRowId, column.Code);
                builder.OpenComponent<GfField>(105);
                builder.AddComponentParameter(106, "Label", column.Label);
                builder.AddComponentParameter(107, "Required", column.Required);
                builder.AddComponentParameter(108, "HelpText", column.HelpText);
                // The editor is passed as child content so GfField wraps it with label, required
                // mark and help text.
                builder.AddComponentParameter(109, "ChildContent", (RenderFragment)(child => RenderEditor(child, column, withheld)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "modal-ft");
            builder.OpenElement(153, "button");
            builder.AddAttribute(154, "class", "btn ghost");
            builder.AddAttribute(155, "disabled", _saving);
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.AddContent(157, L["action.cancel"]);
            builder.CloseElement();
            builder.OpenElement(159, "button");
            builder.AddAttribute(160, "class", "btn accent");
            builder.AddAttribute(161, "disabled", _saving);
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRowAsync));
            // The label prefers the saving text, then the end label in ending mode, then the save
            // label.
            builder.AddContent(163, _saving ? L["action.saving"] : _ending ? L["action.end"] : L["action.save"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered even while loading or after a failed load, so the captured reference is ready
        // whenever AskRemove runs.
        builder.OpenComponent<ConfirmDialog>(164);
        builder.AddComponentReferenceCapture(165, value => _confirmDialog = (ConfirmDialog)value);
        builder.CloseComponent();

        builder.OpenComponent<ConsentGate>(167);
        builder.AddComponentParameter(168, "PluginName", PluginName);
        builder.AddComponentParameter(169, "Scope", Scope);
        // When a consent-managed action finishes elsewhere, the gate's callback reloads the
        // collection.
        builder.AddComponentParameter(170, "OnActionCompleted", EventCallback.Factory.Create(this, OnConsentCompleted));
        builder.AddComponentReferenceCapture(171, value => _consentGate = (ConsentGate)value);
        builder.CloseComponent();
    }

    // The input for one column of the dialog, chosen by the column's editor kind.
    private void RenderEditor(RenderTreeBuilder builder, EditorField column, bool withheld)
    {
        // Checks run in a fixed order: withheld, bool, reference with a lookup, fixed options,
        // textarea, then a plain input. A reference column without LookupOp therefore falls
        // through to options or a text input.
        if (withheld)
        {
            builder.AddMarkupContent(110, "<span class=\"chip muted fs-10\">hidden — protected data</span>");
            return;
        }

        if (column.EditorKind == "bool")
        {
            builder.OpenElement(111, "label");
            builder.AddAttribute(112, "class", "fs-12");
            builder.AddAttribute(113, "style", "display:flex;align-items:center;gap:6px");
            builder.OpenElement(114, "input");
            builder.AddAttribute(115, "type", "checkbox");
            // The box is checked only when the cell's text equals "true" ignoring case; an empty
            // cell shows unchecked.
            builder.AddAttribute(116, "checked", IsTrue(column.Code));
            builder.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetBool(column.Code, e)));
            builder.CloseElement();
            builder.AddMarkupContent(118, " yes");
            builder.CloseElement();
            return;
        }

        if (column.EditorKind == "reference" && column.LookupOp is { Length: > 0 })
        {
            builder.OpenComponent<SearchableSelect<EditorOption>>(119);
            // No items are passed up front; the choices come only from SearchAsync as the user
            // types.
            builder.AddComponentParameter(120, "Items", (IReadOnlyList<EditorOption>)Array.Empty<EditorOption>());
            builder.AddComponentParameter(121, "ItemLabel", new Func<EditorOption, string>(o => o.Label ?? o.Value));
            builder.AddComponentParameter(122, "ItemValue", new Func<EditorOption, string>(o => o.Value));
            builder.AddComponentParameter(123, "ItemSecondary", new Func<EditorOption, string?>(o => o.Secondary));
            builder.AddComponentParameter(124, "Value", Cell(column.Code) ?? "");
            builder.AddComponentParameter(125, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetCell(column.Code, v)));
            // The server's display text for the current value, so an existing reference shows a
            // readable label before any search.
            builder.AddComponentParameter(126, "ValueLabel", CurrentDisplay(column.Code));
            builder.AddComponentParameter(127, "SearchAsync",
                new Func<string, Task<IReadOnlyList<EditorOption>>>(q => LookupAsync(column, q)));
            builder.AddComponentParameter(128, "Placeholder", "Search…");
            builder.AddComponentParameter(129, "RootStyle", "width:100%");
            builder.CloseComponent();
            return;
        }

        if (column.Options is { Count: > 0 } options)
        {
            builder.OpenElement(130, "select");
            builder.AddAttribute(131, "class", "fld-input");
            builder.AddAttribute(132, "value", Cell(column.Code));
            builder.AddAttribute(133, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCell(column.Code, e.Value?.ToString())));
            builder.OpenElement(134, "option");
            // The blank option has an empty value, which SetCell stores as null, so choosing it
            // clears the cell.
            builder.AddAttribute(135, "value");
            builder.AddContent(136, column.Required ? "— choose —" : "—");
            builder.CloseElement();
            foreach (var option in options)
            {
                builder.OpenElement(137, "option");
                builder.AddAttribute(138, "value", option.Value);
                builder.AddContent(139, option.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        if (column.EditorKind == "textarea")
        {
            builder.OpenElement(140, "textarea");
            builder.AddAttribute(141, "class", "fld-input");
            builder.AddAttribute(142, "style", "min-height:60px");
            builder.AddAttribute(143, "value", Cell(column.Code));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCell(column.Code, e.Value?.ToString())));
            builder.CloseElement();
            return;
        }

        // Every other kind becomes an input whose type comes from InputType; unknown kinds get a
        // text box.
        builder.OpenElement(145, "input");
        builder.AddAttribute(146, "class", "fld-input");
        builder.AddAttribute(147, "type", InputType(column.EditorKind));
        builder.AddAttribute(148, "value", Cell(column.Code));
        builder.AddAttribute(149, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCell(column.Code, e.Value?.ToString())));
        builder.CloseElement();
    }

    /// <summary>
    /// Chooses the title key with ending first, then add when no row is being edited, then edit,
    /// and formats the collection label into it.
    /// </summary>
    private string DialogTitle
    {
        get
        {
            var label = _descriptor?.Label ?? "";
            var key = _ending ? "collection.end_title"
                : _editingRowId is null ? "collection.add_title" : "collection.edit_title";
            return string.Format(L[key], label);
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reloads only when EntityId or Collection changes; other parameter changes, such as a new
        // ViewOp, do not trigger a load.
        var key = $"{EntityId}|{Collection}";
        if (key == _loadedFor) return;
        // The key is stored before awaiting, so a repeated parameter set with the same key during
        // the load does not start a second one.
        _loadedFor = key;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing the descriptor and rendering first shows the skeleton and closes any visible
        // dialog while the read runs.
        _loadError = null; _error = null; _descriptor = null; StateHasChanged();

        var result = await DataService.ExecuteAsync(PluginName, ViewOp, Scope,
            new Dictionary<string, string?> { [EntityIdParam] = EntityId, ["collection"] = Collection });

        // A failed call or a result without data becomes the load error, using the server's
        // message when there is one.
        if (!result.Success || result.Data is null)
        {
            _loadError = result.Error ?? "Could not load this collection.";
            return;
        }

        try
        {
            // Web defaults read camelCase property names without regard to case.
            _descriptor = JsonSerializer.Deserialize<CollectionDescriptor>(
                result.Data.RootElement.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException ex)
        {
            _loadError = $"The collection could not be read: {ex.Message}";
            return;
        }

        // A JSON null body deserializes to null and is reported as an empty collection.
        if (_descriptor is null) { _loadError = "The collection was empty."; return; }
        // The fresh descriptor becomes the model's new baseline for diffs.
        _model.Seed(_descriptor);
        StateHasChanged();
    }

    private void OpenAdd()
    {
        // Reseeding drops anything left from an earlier dialog; StageAdd then supplies the id of
        // the new draft row.
        _model.Seed(_descriptor);
        _editingRowId = null;
        _draftRowId = _model.StageAdd();
        _ending = false;
        _dialogError = null;
        _dialogOpen = true;
    }

    private void OpenEdit(CollectionRow row)
    {
        // Editing binds the dialog to the existing row's own id, so the diff is measured against
        // that row's baseline.
        _model.Seed(_descriptor);
        _editingRowId = row.RowId;
        _draftRowId = row.RowId;
        _ending = false;
        _dialogError = null;
        _dialogOpen = true;
    }

    private void OpenEnd(CollectionRow row)
    {
        var endField = _descriptor?.EndField;
        // Ending needs a declared EndField that is also one of the columns; otherwise the list
        // banner explains and the dialog stays closed.
        if (endField is null || _descriptor!.Columns.All(c => c.Code != endField))
        {
            _error = "This list cannot be ended: it declares no end date column.";
            return;
        }

        _model.Seed(_descriptor);
        _editingRowId = row.RowId;
        _draftRowId = row.RowId;
        _ending = true;
        _endingSummary = Summary(row);
        _dialogError = null;
        _dialogOpen = true;
        // Today's date goes on as an ordinary cell change of the end column.
        SetCell(endField, DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    }

    private void CloseDialog()
    {
        // Reseeding discards every staged change, so Cancel, the close button and the scrim all
        // throw the draft away.
        _model.Seed(_descriptor);
        _dialogOpen = false;
        _draftRowId = null;
        _editingRowId = null;
        _ending = false;
        _dialogError = null;
    }

    // The value being typed, as display a text input can take.
    private string? Cell(string code)
    {
        // Gives null when no draft row is bound; otherwise the stored cell's text with any double
        // quotes at either end trimmed.
        if (_draftRowId is null) return null;
        var cell = _model.GetCell(_draftRowId, code);
        return cell?.ToString().Trim('"');
    }

    // The display text the server attached to the reference being edited, where it was sent.
    // Without it a resumed edit has nothing to show for the selection until the user picks again.
    private string? CurrentDisplay(string code)
        => _editingRowId is null
            ? null
            : _descriptor?.Rows.FirstOrDefault(r => r.RowId == _editingRowId)?.Display?.GetValueOrDefault(code);

    /// <summary>Run the plugin's lookup operation and turn its result into select options.</summary>
    /// <remarks>
    /// It goes through the SAME plugin page-data route a plugin's own page uses, carrying the same
    /// scope. Truncation is surfaced rather than swallowed: a silently short list would let a user
    /// believe they had seen every match.
    /// </remarks>
    private async Task<IReadOnlyList<EditorOption>> LookupAsync(EditorField column, string query)
    {
        // A column with no lookup declared renders a static select instead and never reaches
        // here. Returning nothing if it somehow does is the honest answer: there is no operation
        // to ask, and offering a search that cannot succeed would be worse.
        var op = column.LookupOp;
        // Returns an empty list rather than calling anything when the column names no operation.
        if (string.IsNullOrEmpty(op)) return [];

        // Asks for at most 50 matches for the typed text, with the entity's id sent as excludeId.
        var inputs = new Dictionary<string, string?>
        {
            ["search"] = query ?? "",
            ["limit"] = "50",
            // The entity's own id goes along so the plugin can leave it out of the matches.
            ["excludeId"] = EntityId
        };
        // The column's own lookup parameters are applied last, so a key they share with the
        // defaults replaces it.
        if (column.LookupParams is not null)
            foreach (var (key, value) in column.LookupParams) inputs[key] = value;

        // Unlike reveal and apply, the lookup always goes straight to the data service, not
        // through the consent gate.
        var result = await DataService.ExecuteAsync(PluginName, op, Scope, inputs);
        if (!result.Success || result.Data is null)
        {
            // The select just stops opening, which reads as "no matches". Say why.
            await NoticeAsync(result.Error ?? "The search could not be run.");
            return [];
        }

        LookupPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LookupPayload>(
                result.Data.RootElement.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException ex)
        {
            await NoticeAsync($"The search result could not be read: {ex.Message}");
            return [];
        }

        // A result that is not truncated passes null, which clears an earlier truncation notice.
        // With Truncated set and 50 options the notice reads "Showing the first 50 matches".
        await NoticeAsync(payload?.Truncated == true
            ? $"Showing the first {payload.Options.Count} matches — narrow the search to see more."
            : null);
        return payload?.Options ?? [];
    }

    /// <summary>What a lookup's result looks like once the plugin has shaped it.</summary>
    private sealed record LookupPayload
    {
        /// <summary>
        /// Defaults to empty so a payload without options yields no choices rather than null.
        /// </summary>
        public IReadOnlyList<EditorOption> Options { get; init; } = [];
        public bool Truncated { get; init; }
    }

    private async Task NoticeAsync(string? message)
    {
        // The previous notice is kept so the check below can tell whether the dialog still shows
        // it.
        var previous = _lookupNotice;
        _lookupNotice = message;
        // A notice replaces the dialog message only when that message is empty or is the previous
        // notice. If a save error is showing, a later lookup notice leaves it in place.
        if (_dialogError is null || _dialogError == previous) _dialogError = message;
        // InvokeAsync runs the render request on the component's dispatcher, since this runs from
        // the select's search callback.
        await InvokeAsync(StateHasChanged);
    }

    private bool IsTrue(string code)
        => string.Equals(Cell(code), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A checkbox change carries a boolean, which is stored as the string "true" or "false".
    /// </summary>
    private void SetBool(string code, ChangeEventArgs e)
        => SetCell(code, e.Value is true ? "true" : "false");

    private void SetCell(string code, string? raw)
    {
        if (_draftRowId is null) return;
        // An empty or null value clears the cell; any other text is stored as a JSON string
        // element, numbers and dates included.
        _model.SetCell(_draftRowId, code,
            string.IsNullOrEmpty(raw) ? null : JsonSerializer.SerializeToElement(raw));
    }

    private static string InputType(string editorKind) => editorKind switch
    {
        "date" => "date",
        "url" => "url",
        "email" => "email",
        "number" => "number",
        _ => "text"
    };

    // --- the two writes that may be refused --------------------------------------

    private async Task SaveRowAsync()
    {
        // Guards against a second click while a save runs and against saving without a bound draft
        // row.
        if (_saving || _draftRowId is null) return;

        if (_ending)
        {
            // Ending stages an "end" operation on the row, so the diff sent holds both the end
            // date change and the end itself.
            _model.StageRowOp(_draftRowId, "end");
            await ApplyAsync(_model.Diff(), L["collection.end_failed"]);
            return;
        }

        var changes = _model.Diff();
        // With nothing changed the dialog simply closes without calling the plugin.
        if (changes.Count == 0) { CloseDialog(); return; }

        await ApplyAsync(changes, "The row could not be saved.");
    }

    private async Task RevealAsync(CollectionRow row)
    {
        var op = _descriptor?.RevealOp;
        // Does nothing when the descriptor declares no reveal operation or a write is in flight.
        if (string.IsNullOrEmpty(op) || _saving) return;

        _saving = true;
        _error = null;
        try
        {
            var inputs = new Dictionary<string, string?> { [RowIdParam] = row.RowId };
            // Goes through the consent gate when it was captured, otherwise straight to the
            // plugin.
            var result = _consentGate is not null
                ? await _consentGate.ExecuteWithConsentAsync(op, inputs)
                : await DataService.ExecuteAsync(PluginName, op, Scope, inputs);
            // A null result means the consent flow owns the outcome, so the row is left as it was.
            if (result is null) return;
            if (!result.Success || result.Data is null)
            {
                _error = result.Error ?? "The protected fields could not be read.";
                return;
            }

            // A field the caller could not read is simply absent from the answer.
            var cells = new Dictionary<string, JsonElement?>(StringComparer.Ordinal);
            // Only sensitive columns are taken from the answer, and JSON nulls are skipped. Clone
            // keeps each value usable after the result's document is released.
            foreach (var c in _descriptor!.Columns.Where(c => c.Sensitive))
            {
                if (result.Data.RootElement.TryGetProperty(c.Code, out var v) && v.ValueKind != JsonValueKind.Null)
                    cells[c.Code] = v.Clone();
            }

            // One row revealed; the rest of the list stays masked. Nothing else is re-read.
            var merged = new Dictionary<string, JsonElement?>(row.Cells, StringComparer.Ordinal);
            // The revealed values overwrite the row's masked cells by column code; other cells
            // keep their old values.
            foreach (var (k, v) in cells) merged[k] = v;
            // The row is copied with its merged cells and marked "revealed", which lets Detail
            // show its sensitive columns.
            var revealed = row with { Cells = merged, State = "revealed" };

            _descriptor = _descriptor! with
            {
                // Rows are rebuilt with only the revealed row replaced, keeping the order of the
                // list.
                Rows = [.. _descriptor.Rows.Select(r => r.RowId == row.RowId ? revealed : r)]
            };

            // Keep the draft model seeded from the NEW baseline, then record the revealed value in
            // it out of band — so revealing neither adds a field to the next save's batch nor
            // marks the row as edited.
            _model.Seed(_descriptor);
            // Passes the revealed cells to the model separately from the seeded baseline.
            _model.Reveal(row.RowId, cells);
        }
        finally
        {
            _saving = false;
            StateHasChanged();
        }
    }

    private void AskRemove(CollectionRow row)
    {
        // Nothing happens before the ConfirmDialog reference has been captured.
        _confirmDialog?.Show(
            string.Format(L["collection.remove_title"], _descriptor?.Label ?? ""),
            string.Format(L["collection.remove_confirm"], Summary(row)),
            L["collection.remove"],
            async _ =>
            {
                // Reseeding first drops any leftover draft, so the diff holds only this removal.
                _model.Seed(_descriptor);
                _model.StageRowOp(row.RowId, "remove");
                await ApplyAsync(_model.Diff(), "The row could not be removed.");
            },
            false);
    }

    /// <summary>Send one set of row changes to the plugin's single apply operation, refresh.</summary>
    /// <remarks>
    /// One operation receives the whole change list, so a row type the collection gains later is
    /// writable here without this component changing at all.
    /// </remarks>
    private async Task ApplyAsync(IReadOnlyList<CollectionRowChange> changes, string fallbackError)
    {
        // Both messages are cleared before the call, so the old error never sits beside a new
        // outcome.
        _saving = true;
        _dialogError = null; _error = null;
        try
        {
            var inputs = new Dictionary<string, string?>
            {
                [EntityIdParam] = EntityId,
                ["collection"] = Collection,
                ["changesJson"] = JsonSerializer.Serialize(changes, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            };

            // An apply operation named by the descriptor takes precedence over the ApplyOp
            // parameter.
            var op = string.IsNullOrEmpty(_descriptor?.ApplyOp) ? ApplyOp : _descriptor!.ApplyOp;
            // Through the consent gate when it is rendered, otherwise straight to the plugin.
            var result = _consentGate is not null
                ? await _consentGate.ExecuteWithConsentAsync(op, inputs)
                : await DataService.ExecuteAsync(PluginName, op, Scope, inputs);

            // null means the save-through-consent flow owns the outcome; the gate reports
            // completion separately.
            if (result is null) return;

            if (result.Success)
            {
                // A save may have changed a consent-managed field — drop the revealed-values
                // cache so a revealing save never keeps showing the previous answer.
                _model.ForgetRevealed();
                // Dialog state is cleared before reloading, so the reload renders the plain list.
                _dialogOpen = false; _draftRowId = null; _editingRowId = null; _ending = false;
                await LoadAsync();
                await OnSaved.InvokeAsync();
                return;
            }

            // A refusal is shown in the dialog while it is open, otherwise as a banner on the list.
            var explained = Explain(result, fallbackError);
            // A refusal is shown in the dialog while it is open, otherwise in the list banner, as
            // with a removal.
            if (_dialogOpen) _dialogError = explained;
            else _error = explained;
        }
        finally
        {
            // Always runs, so a thrown call still re-enables the buttons.
            _saving = false;
            StateHasChanged();
        }
    }

    /// <summary>Translate a refusal into the caller's language, naming the field where one is.</summary>
    private string Explain(PluginPageResult result, string fallback)
    {
        // A stale save is recoverable in one step — reload — so it gets its own sentence instead
        // of the server's "version violation".
        if (result.ErrorCode == "OCC_CONFLICT") return L["collection.occ_conflict"];

        // Field errors are matched against the declared columns.
        var known = _descriptor?.Columns.Select(c => c.Code).ToHashSet(StringComparer.Ordinal)
                    ?? new HashSet<string>(StringComparer.Ordinal);
        // The parser is given the declared column codes and the server's message, or the caller's
        // fallback when there is none.
        var parsed = EditorErrorParser.Parse(result.ErrorData, known, result.Error ?? fallback);

        // Field errors are joined with a middle dot, each led by its column label. An error
        // "required" on column from labelled From reads "From: required".
        return parsed.FieldErrors.Count > 0
            ? string.Join(" · ", parsed.FieldErrors.Select(
                e => $"{Label(e.Key)}: {e.Value}"))
            : parsed.BannerMessage ?? fallback;
    }

    /// <summary>
    /// Falls back to the raw code when no column declares it.
    /// </summary>
    private string Label(string code)
        => _descriptor?.Columns.FirstOrDefault(c => c.Code == code)?.Label ?? code;

    // A completed consent-managed action re-reads through the ordinary masked read.
    private void OnConsentCompleted() => _ = InvokeAsync(LoadAsync);

    /// <summary>
    /// Builds the row's main line from required columns, joined with a middle dot and skipping
    /// empty values.
    /// </summary>
    private string Summary(CollectionRow row)
    {
        // Lead with the columns that identify the row (the ones the dialog marks required),
        // falling back to the first cells so every contribution is recognisable in the list.
        var parts = (_descriptor?.Columns ?? [])
            .Where(c => c.Required)
            .Select(c => Text(row, c.Code))
            .Where(v => v.Length > 0)
            .ToList();

        // When every required value is empty, or none are declared, the first two columns are used
        // instead.
        if (parts.Count == 0) parts = (_descriptor?.Columns ?? [])
            .Take(2).Select(c => Text(row, c.Code)).Where(v => v.Length > 0).ToList();

        // A row with no usable text at all shows "(empty)", so it stays clickable and
        // recognisable.
        return parts.Count > 0 ? string.Join(" · ", parts) : "(empty)";
    }

    /// <summary>
    /// The secondary line of a row: its non-required columns, with sensitive ones shown only once
    /// the row has been revealed.
    /// </summary>
    private string Detail(CollectionRow row)
    {
        // Sensitive columns join the detail only for a row whose state is "revealed".
        var showSensitive = row.State == "revealed";
        var parts = (_descriptor?.Columns ?? [])
            .Where(c => !c.Required && (showSensitive || !c.Sensitive))
            .Select(c => Text(row, c.Code))
            .Where(v => v.Length > 0)
            .Take(4)
            .ToList();

        // At most four non-empty values, in column order, joined with a middle dot.
        return string.Join(" · ", parts);
    }

    /// <summary>A cell's display text — the server's own text when it sent one, otherwise a raw
    /// scalar, otherwise nothing.</summary>
    private string Text(CollectionRow row, string code)
    {
        // A reference arrives as its id plus the shaped display fields the server built, so this
        // path gets it right without needing to fetch anything.
        if (row.Display?.GetValueOrDefault(code) is { Length: > 0 } display) return display;

        // A missing cell, a null entry or a JSON null all show as empty text.
        if (!row.Cells.TryGetValue(code, out var element) || element is null
            || element.Value.ValueKind == JsonValueKind.Null) return "";

        var raw = element.Value.ToString().Trim('"');
        // A fixed-option column shows the matching option's label. With option value "p" labelled
        // Primary, a cell holding "p" shows Primary; an unmatched value shows as it stands.
        return _descriptor?.Columns.FirstOrDefault(c => c.Code == code)?.Options
                   ?.FirstOrDefault(o => o.Value == raw)?.Label
               ?? raw;
    }
}
