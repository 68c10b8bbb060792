/*
 * Renders an admin editor for a workflow definition's JSON and publishes it through
 * IUiWorkflowDefinitionService. When a key arrives in the query string, the stored JSON is loaded
 * once and placed in a textarea. Publish sends that text, plus an optional status vocabulary
 * parsed from a text box, to the service. The service's reply then sets the error, version and
 * lint-finding fields that the next render turns into cards above the inputs. The _busy flag keeps
 * the Publish button disabled while a call is in flight.
 */
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using System.Collections.Generic;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.UI.Components.Pages
{
    /// <summary>
    /// Two Authorize attributes stack: the first requires any signed-in user, the second narrows it
    /// to the admin or ValraVan-admin role.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "admin,ValraVan-admin")]
    [Microsoft.AspNetCore.Components.Route("/admin/workflow/definitions/edit")]
    public class WorkflowDefinitionEditor : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Shared with the definitions list page, which uses ListAsync; this page uses only
        /// GetAsync and PublishAsync.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject] private ValraVan.UI.Abstractions.Services.IUiWorkflowDefinitionService ProcessService { get; set; }

        /// <summary>
        /// Filled from the "key" query parameter, for example
        /// /admin/workflow/definitions/edit?key=onboarding; it is null when the list page's New
        /// button opens the editor with no query.
        /// </summary>
        [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "key")]
        public string Key { get; set; }

        /// <summary>
        /// Starts empty, so a new definition or a key with no stored definition shows a blank
        /// textarea.
        /// </summary>
        private string _json = "";
        private string _statusVocabulary = "";
        private IReadOnlyList<string> _findings = System.Array.Empty<string>();
        private string _error;
        /// <summary>
        /// Holds the version from the last publish only when the service reported it as published;
        /// null hides the success card and switches the findings heading to "not published".
        /// </summary>
        private int? _published;
        /// <summary>
        /// True only while PublishAsync awaits the service; it feeds the button's disabled
        /// attribute.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Makes the load in OnParametersSetAsync happen only once per component instance.
        /// </summary>
        private bool _loaded;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals per call site, so Blazor's diff can match
            // elements across renders; loop bodies reuse the same numbers on each pass.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Author Process Definition")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenComponent<PageBar>(4);
            builder.AddComponentParameter(5, "Title", "Author Process Definition");
            builder.AddComponentParameter(6, "Crumb", "Workflow");
            builder.AddAttribute(7, "Meta", (RenderFragment)(meta =>
                meta.AddMarkupContent(8, "<span>Edit the full WorkflowDefinition JSON (set each effect's ActionId to bind a catalog action). Publish is lint-gated by both the graph/gateway linter and the catalog-aware action linter.</span>")));
            builder.AddAttribute(9, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(10, "button");
                actions.AddAttribute(11, "class", "btn primary");
                // Blazor re-renders once when the handler first awaits and again when it finishes,
                // so the disabled button and the cleared cards appear during the call.
                actions.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PublishAsync));
                actions.AddAttribute(13, "disabled", _busy);
                actions.OpenComponent<GfIcon>(14);
                actions.AddComponentParameter(15, "Name", "check");
                actions.AddComponentParameter(16, "Size", 13);
                actions.CloseComponent();
                actions.AddMarkupContent(17, " Publish\r\n        ");
                actions.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(18, "\r\n\r\n");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "page-body");

            // The error card and the published card are independent, but PublishAsync never sets
            // both in one attempt.
            if (_error != null)
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "card");
                builder.AddAttribute(23, "style", "padding:10px 14px;margin-bottom:10px;color:var(--danger-text)");
                builder.AddContent(24, _error);
                builder.CloseElement();
            }

            if (_published.HasValue)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "card");
                builder.AddAttribute(27, "style", "padding:10px 14px;margin-bottom:10px");
                builder.AddContent(28, "Published v");
                builder.AddContent(29, _published.Value);
                builder.AddContent(30, ".");
                builder.CloseElement();
            }

            if (_findings.Count > 0)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "card");
                builder.AddAttribute(33, "style", "padding:10px 14px;margin-bottom:10px;border-left:3px solid var(--danger-text)");
                // Findings can come back with a successful publish; the heading only adds "not
                // published" when no version was returned.
                if (_published.HasValue)
                    builder.AddMarkupContent(34, "<div class=\"uppercase-label\">Lint findings</div>");
                else
                    builder.AddMarkupContent(35, "<div class=\"uppercase-label\">Lint findings — not published</div>");
                foreach (var finding in _findings)
                {
                    builder.OpenElement(36, "div");
                    builder.AddAttribute(37, "class", "mono fs-11");
                    builder.AddAttribute(38, "style", "padding:2px 0");
                    builder.AddContent(39, finding);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "style", "margin-bottom:10px");
            builder.AddMarkupContent(42, "<label class=\"uppercase-label\" for=\"status-vocab\">Participant status vocabulary</label>\r\n        ");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "id", "status-vocab");
            builder.AddAttribute(45, "class", "input mono");
            builder.AddAttribute(46, "style", "width:100%");
            builder.AddAttribute(47, "placeholder", "open, in_progress, done");
            builder.AddAttribute(48, "value", BindConverter.FormatValue(_statusVocabulary));
            // Binding on oninput rather than onchange updates the field on every keystroke, so
            // Publish always reads the current text even if the box still has focus.
            builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => _statusVocabulary = value, _statusVocabulary));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n        ");
            builder.AddMarkupContent(51, "<div class=\"fs-11\" style=\"color:var(--text-2);margin-top:4px\">\r\n            Only needed when a node carries <span class=\"mono\">mapsToStatus</span> — the states the\r\n            participant's adapter accepts, comma-separated. Leave empty for a definition that projects\r\n            no status. It is checked at publish and not stored, so supply it again when you re-publish.\r\n        </div>");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n\r\n    ");

            builder.OpenElement(53, "textarea");
            builder.AddAttribute(54, "class", "mono");
            builder.AddAttribute(55, "style", "width:100%;min-height:420px;font-size:11px");
            builder.AddAttribute(56, "value", BindConverter.FormatValue(_json));
            builder.AddAttribute(57, "oninput", EventCallback.Factory.CreateBinder(this, value => _json = value, _json));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async System.Threading.Tasks.Task OnParametersSetAsync()
        {
            // OnParametersSetAsync runs again whenever parameters are set, and without this guard
            // a later call would overwrite the user's edits with the stored JSON.
            if (_loaded) return;
            // Set before the await, so a second parameter pass arriving while GetAsync is pending
            // also returns early.
            _loaded = true;
            if (!System.String.IsNullOrWhiteSpace(Key))
            {
                var existing = await ProcessService.GetAsync(Key);
                // A key with no stored definition leaves the textarea empty instead of failing.
                if (existing != null) _json = existing.Json;
            }
        }

        // The comma-separated box becomes the catalog-aware linter's status vocabulary — the
        // states the participant's adapter accepts. Empty stays empty: a definition with no
        // mapsToStatus publishes with no vocabulary at all.
        private IReadOnlyList<string> StatusVocabulary()
        {
            // Semicolons separate entries as well as commas, and blanks are dropped after
            // trimming; "open, in_progress;; done " yields ["open", "in_progress", "done"].
            var parts = _statusVocabulary.Split(new System.Char[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            // An input made only of separators or spaces, such as " , ", produces no parts and is
            // sent as null.
            return parts.Length == 0 ? null : parts;
        }

        private async System.Threading.Tasks.Task PublishAsync()
        {
            _busy = true;
            // Results from the previous attempt are cleared first, so a failed or rejected publish
            // never shows an older version or older findings.
            _findings = System.Array.Empty<string>();
            _error = null; _published = null;
            try
            {
                var r = await ProcessService.PublishAsync(_json, StatusVocabulary());
                // On a service error the method returns with findings empty and no version, so
                // only the error card renders.
                if (r.Error != null) { _error = r.Error; return; }
                _findings = r.LintFindings;
                // Findings are kept even when Published is false, which is how a lint-gated
                // rejection reaches the page.
                if (r.Published) _published = r.Version;
            }
            finally { _busy = false; }
        }
    }
}
