/*
 * Renders an admin page that lists inbound event content-types and lets the user set or clear a
 * behavior override for each one. On initialization the rows are loaded from the event-type
 * service, and the render tree is built from the component's fields. Both edit paths, the per-row
 * select and the add form, follow the same sequence: set the busy flag, clear the message, call
 * the service, then reload the list. Success or failure is written into the message and ok flag,
 * which the result banner displays. BehaviorLabel turns stored behavior strings into display
 * labels for the Default column and for the Default option in each row.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Tenant admin: manage per-tenant <b>content-type behavior overrides</b> for the
/// inbox.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/event-types")]
public class EventTypes : ComponentBase
{
  /// <summary>
  /// Used only when a per-row update fails; failures from the add form are reported through the
  /// banner alone.
  /// </summary>
  [Inject]
  private ILogger<EventTypes> Logger
  {
    get; set;
  }
  [Inject]
  private IUiEventTypeService EventTypeService
  {
    get; set;
  }

  /// <summary>
  /// Starts true so that renders made before the first load finishes show the skeleton rather than
  /// the empty state.
  /// </summary>
  private bool _loading = true;
  /// <summary>
  /// Disables the Add button while a service call is in progress; it does not disable the row
  /// selects.
  /// </summary>
  private bool _busy;
  private bool _ok;
  /// <summary>
  /// A null message hides the result banner; _ok decides whether a shown banner uses the success or
  /// danger class and the check or alert icon.
  /// </summary>
  private string _message;
  /// <summary>
  /// Starts as an empty array so the Count check in the render tree works before the first load. A
  /// failed load keeps whatever rows were already here.
  /// </summary>
  private IReadOnlyList<UiEventType> _rows = Array.Empty<UiEventType>();
  private string _addContentType = "";
  /// <summary>
  /// Starts as "Ignore", the first option in the add-form select, so the field and the displayed
  /// option agree before the user makes a choice.
  /// </summary>
  private string _addBehavior = "Ignore";

  /// <summary>
  /// Sequence numbers are fixed literals that the renderer uses to diff frames. Inside the row loop
  /// every row reuses the same numbers, so they identify a position in the code, not a row.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<PageTitle>(0);
    builder.AddAttribute(1, "ChildContent",
                         (RenderFragment)(title => title.AddContent(2, "Event Types")));
    builder.CloseComponent();
    builder.AddMarkupContent(3, "\r\n\r\n");

    builder.OpenComponent<PageBar>(4);
    builder.AddComponentParameter(5, "Title", "Event Types");
    builder.AddComponentParameter(6, "Crumb", "Administration");
    builder.AddAttribute(7, "Meta", (RenderFragment)(meta => meta.AddMarkupContent(8,
      "<span>Per-tenant inbox behavior for inbound event content-types</span>")));
    builder.CloseComponent();
    builder.AddMarkupContent(9, "\r\n");

    builder.OpenElement(10, "div");
    builder.AddAttribute(11, "class", "page-body");

    // Explanation banner
    builder.OpenElement(12, "div");
    builder.AddAttribute(13, "class", "banner mb-16");
    builder.OpenElement(14, "span");
    builder.AddAttribute(15, "class", "icon");
    builder.OpenComponent<GfIcon>(16);
    builder.AddComponentParameter(17, "Name", "bolt");
    builder.AddComponentParameter(18, "Size", 13);
    builder.CloseComponent();
    builder.CloseElement();
    builder.AddMarkupContent(19, "\r\n        ");
    builder.AddMarkupContent(20,
      "<div>\r\n            When an inbound event lands on an aggregate you've already seen, its content-type decides whether the item\r\n" +
      "            <b>resurfaces</b> (un-acks / reopens) or is left as a quiet timeline entry. Each type uses a built-in\r\n" +
      "            <b>default</b>; override it here to tame noisy types (e.g. set <code>github.issue_comment</code> →\r\n" +
      "            <b>Ignore</b> if a repo's comment stream is mostly bots). \"Default\" reverts to the built-in verdict.\r\n        </div>");
    builder.CloseElement();

    // Result banner
    if(_message != null)
    {
      builder.OpenElement(21, "div");
      builder.AddAttribute(22, "class", "banner " + (_ok ? "success" : "danger"));
      builder.AddAttribute(23, "style", "margin-bottom:16px");
      builder.OpenElement(24, "span");
      builder.AddAttribute(25, "class", "icon");
      builder.OpenComponent<GfIcon>(26);
      builder.AddComponentParameter(27, "Name", _ok ? "check" : "alert");
      builder.AddComponentParameter(28, "Size", 13);
      builder.CloseComponent();
      builder.CloseElement();
      builder.AddMarkupContent(29, "\r\n            ");
      builder.OpenElement(30, "div");
      builder.AddContent(31, _message);
      builder.CloseElement();
      builder.CloseElement();
    }

    // Add form
    builder.OpenElement(32, "div");
    builder.AddAttribute(33, "class", "card");
    builder.AddAttribute(34, "style", "padding:12px;margin-bottom:16px");
    builder.AddMarkupContent(35,
      "<div class=\"uppercase-label mb-6\">Add a content-type not listed</div>\r\n        ");
    builder.OpenElement(36, "div");
    builder.AddAttribute(37, "class", "row");
    builder.AddAttribute(38, "style", "gap:6px");

    builder.OpenElement(39, "input");
    builder.AddAttribute(40, "class", "input flex-1");
    builder.AddAttribute(41, "placeholder", "content-type — e.g. linear.comment");
    // Manual two-way binding: the field is formatted into value, and the binder writes the input's
    // value back on change. This means _addContentType updates when the input commits its value,
    // not on every keystroke.
    builder.AddAttribute(42, "value", BindConverter.FormatValue(_addContentType));
    builder.AddAttribute(43, "onchange",
                         EventCallback.Factory.CreateBinder(this, value => _addContentType = value,
                                                            _addContentType));
    // Tells the renderer that the preceding onchange handler updates the value attribute, so the
    // input's value and the field stay paired during diffing.
    builder.SetUpdatesAttributeName("value");
    builder.CloseElement();
    builder.AddMarkupContent(44, "\r\n            ");

    builder.OpenElement(45, "select");
    builder.AddAttribute(46, "class", "input");
    builder.AddAttribute(47, "style", "width:200px");
    builder.AddAttribute(48, "value", BindConverter.FormatValue(_addBehavior));
    builder.AddAttribute(49, "onchange",
                         EventCallback.Factory.CreateBinder(this, value => _addBehavior = value,
                                                            _addBehavior));
    builder.SetUpdatesAttributeName("value");
    builder.OpenElement(50, "option");
    builder.AddAttribute(51, "value", "Ignore");
    builder.AddContent(52, "Ignore");
    builder.CloseElement();
    builder.AddMarkupContent(53, "\r\n                ");
    builder.OpenElement(54, "option");
    builder.AddAttribute(55, "value", "StartNewOrResurface");
    builder.AddContent(56, "Resurface");
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(57, "\r\n            ");

    builder.OpenElement(58, "button");
    builder.AddAttribute(59, "class", "btn accent");
    builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
    // A blank or whitespace-only content-type keeps the button disabled, as does any call already
    // in progress.
    builder.AddAttribute(61, "disabled", _busy || string.IsNullOrWhiteSpace(_addContentType));
    builder.AddContent(62, "Add override");
    builder.CloseElement();

    builder.CloseElement();
    builder.CloseElement();

    // Table
    if(_loading)
    {
      builder.AddMarkupContent(63, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
    }
    else if(_rows.Count == 0)
    {
      builder.OpenComponent<GfEmptyState>(64);
      builder.AddComponentParameter(65, "Message", "No event content-types observed yet for this tenant.");
      builder.AddComponentParameter(66, "Hint",
                                    "They appear here as events arrive — or add one above to pre-configure it.");
      builder.CloseComponent();
    }
    else
    {
      builder.OpenElement(67, "div");
      builder.AddAttribute(68, "class", "card p-0");
      builder.OpenElement(69, "table");
      builder.AddAttribute(70, "class", "table");
      builder.AddMarkupContent(71,
        "<thead><tr><th class=\"w-130\">Source</th>\r\n                        <th>Content type</th>\r\n" +
        "                        <th class=\"w-90\">Seen</th>\r\n                        <th class=\"w-160\">Default</th>\r\n" +
        "                        <th style=\"width:200px\">Behavior</th></tr></thead>\r\n                ");
      builder.OpenElement(72, "tbody");
      foreach(var row in _rows)
      {
        builder.OpenElement(73, "tr");

        builder.OpenElement(74, "td");
        builder.OpenElement(75, "span");
        builder.AddAttribute(76, "class", "chip info fs-10");
        builder.AddContent(77, row.Source);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(78, "\r\n                            ");

        builder.OpenElement(79, "td");
        builder.OpenElement(80, "code");
        builder.AddAttribute(81, "class", "fs-11");
        builder.AddContent(82, row.ContentType);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n                            ");

        builder.OpenElement(84, "td");
        builder.AddAttribute(85, "class", "mono dim fs-11");
        // A count of 0 is shown as a dash instead of the number.
        builder.AddContent(86, row.OccurrenceCount > 0 ? row.OccurrenceCount.ToString() : "—");
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n                            ");

        builder.OpenElement(88, "td");
        builder.AddAttribute(89, "class", "muted fs-11");
        builder.AddContent(90, BehaviorLabel(row.DefaultBehavior));
        builder.CloseElement();
        builder.AddMarkupContent(91, "\r\n                            ");

        builder.OpenElement(92, "td");
        builder.OpenElement(93, "select");
        builder.AddAttribute(94, "class", "input fs-11");
        // A null override is passed to the select as "", the same empty value that
        // OnBehaviorChanged treats as a request to clear the override.
        builder.AddAttribute(95, "value", row.OverrideBehavior ?? "");
        // The lambda captures this row, so each select reports its own content type. The change
        // value may be null, and that null is passed through as is.
        builder.AddAttribute(96, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                               this, e => OnBehaviorChanged(row.ContentType, e.Value?.ToString())));
        builder.OpenElement(97, "option");
        builder.AddAttribute(98, "value");
        builder.AddContent(99, "Default (");
        builder.AddContent(100, BehaviorLabel(row.DefaultBehavior));
        builder.AddContent(101, ")");
        builder.CloseElement();
        builder.AddMarkupContent(102, "\r\n                                    ");
        builder.OpenElement(103, "option");
        builder.AddAttribute(104, "value", "Ignore");
        builder.AddContent(105, "Ignore");
        builder.CloseElement();
        builder.AddMarkupContent(106, "\r\n                                    ");
        builder.OpenElement(107, "option");
        builder.AddAttribute(108, "value", "StartNewOrResurface");
        builder.AddContent(109, "Resurface");
        builder.CloseElement();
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
  /// The initial load runs before the page has any rows; until it completes, _loading keeps the
  /// skeleton on screen.
  /// </summary>
  protected override async Task OnInitializedAsync() => await LoadAsync();

  /// <summary>
  /// Replaces _rows with the service's list. On failure it keeps the old rows and overwrites the
  /// message. For example, after a successful update sets "Updated 'x'.", a failed reload replaces
  /// it with "Failed to load event types: …" and sets _ok to false.
  /// </summary>
  private async Task LoadAsync()
  {
    _loading = true;
    try
    {
      _rows = await EventTypeService.ListAsync();
    }
    catch(Exception ex)
    {
      _ok = false;
      _message = "Failed to load event types: " + ex.Message;
    }
    finally
    {
      // Runs on both success and failure, so the skeleton never stays on screen after a load
      // attempt.
      _loading = false;
    }
  }

  /// <summary>
  /// An empty or null value clears the override; any other value is stored as the override. For
  /// example, choosing Ignore for github.issue_comment calls
  /// SetOverrideAsync("github.issue_comment", "Ignore"). After either call the list is reloaded so
  /// the row reflects the stored state.
  /// </summary>
  private async Task OnBehaviorChanged(string contentType, string value)
  {
    _busy = true;
    // Clearing the message first hides the banner left over from any previous action.
    _message = null;
    try
    {
      if(string.IsNullOrEmpty(value))
        await EventTypeService.ClearOverrideAsync(contentType);
      else
        await EventTypeService.SetOverrideAsync(contentType, value);

      _ok = true;
      _message = $"Updated '{contentType}'.";
      await LoadAsync();
    }
    catch(Exception ex)
    {
      _ok = false;
      _message = "Update failed: " + ex.Message;
      Logger.LogWarning(ex, "Event-type override update failed for {ContentType}",
                        contentType);
    }
    finally
    {
      // Reset in finally so that a failed call still leaves the page usable.
      _busy = false;
    }
  }

  /// <summary>
  /// Adds an override for a content-type typed by hand, using the behavior currently chosen in the
  /// add-form select.
  /// </summary>
  private async Task AddAsync()
  {
    // Trimming stores "  linear.comment " as "linear.comment".
    var ct = _addContentType.Trim();
    // Returns without changing any state when nothing remains after trimming.
    if(ct.Length == 0)
      return;
    _busy = true;
    _message = null;
    try
    {
      await EventTypeService.SetOverrideAsync(ct, _addBehavior);
      _ok = true;
      _message = $"Added override for '{ct}'.";
      // The input is cleared only after a successful call, so after a failure the typed value
      // stays in place for another attempt.
      _addContentType = "";
      await LoadAsync();
    }
    catch(Exception ex)
    {
      _ok = false;
      _message = "Add failed: " + ex.Message;
    }
    finally
    {
      _busy = false;
    }
  }

  /// <summary>
  /// Maps StartNewOrResurface to "Resurface" and Ignore to "Ignore". Any other value, including
  /// null, is returned unchanged.
  /// </summary>
  private static string BehaviorLabel(string behavior) => behavior switch
  {
    "StartNewOrResurface" => "Resurface",
    "Ignore" => "Ignore",
    _ => behavior
  };
}
