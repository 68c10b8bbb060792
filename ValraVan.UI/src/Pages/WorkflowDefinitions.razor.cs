/*
 * Lists the stored workflow definitions for admins and links each one to its own page.
 * OnInitializedAsync fetches the rows once through IUiWorkflowDefinitionService.ListAsync.
 * BuildRenderTree then shows either an empty-state panel or one link row per definition. Each row
 * shows its key, a platform or override chip, and a summary of version, node, transition and
 * gateway counts. The New button opens the editor page with no key, so it starts blank.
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
    /// Same two-stage authorization as the editor: signed in, then admin or ValraVan-admin role.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "admin,ValraVan-admin")]
    [Microsoft.AspNetCore.Components.Route("/admin/workflow/definitions")]
    public class WorkflowDefinitions : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// Same service as the editor page; only ListAsync is called here.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject] private ValraVan.UI.Abstractions.Services.IUiWorkflowDefinitionService ProcessService { get; set; }

        /// <summary>
        /// Starts as an empty array, so the empty-state panel is what renders while ListAsync is
        /// still pending.
        /// </summary>
        private IReadOnlyList<ValraVan.UI.Abstractions.Services.UiWorkflowDefinitionRow> _rows = System.Array.Empty<ValraVan.UI.Abstractions.Services.UiWorkflowDefinitionRow>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Process Definitions")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");

            builder.OpenComponent<PageBar>(4);
            builder.AddComponentParameter(5, "Title", "Process Definitions");
            builder.AddComponentParameter(6, "Crumb", "Workflow");
            builder.AddAttribute(7, "Meta", (RenderFragment)(meta =>
                meta.AddMarkupContent(8, "<span>Native statechart process definitions (Fork/Join/Decision gateways, effect chains). Open one to view its graph. Those marked <b>platform</b> ship with the product and run as-is.</span>")));
            builder.AddAttribute(9, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(10, "a");
                actions.AddAttribute(11, "class", "btn primary");
                // No key query is added, so the editor's Key stays null and its load step is
                // skipped.
                actions.AddAttribute(12, "href", "/admin/workflow/definitions/edit");
                actions.OpenComponent<GfIcon>(13);
                actions.AddComponentParameter(14, "Name", "plus");
                actions.AddComponentParameter(15, "Size", 13);
                actions.CloseComponent();
                actions.AddMarkupContent(16, " New\r\n        ");
                actions.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(17, "\r\n\r\n");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "page-body");

            // An empty list and a list that has not loaded yet look the same here, because both
            // have a count of zero.
            if (_rows.Count == 0)
            {
                builder.OpenComponent<GfEmptyState>(20);
                builder.AddComponentParameter(21, "Icon", "flow");
                builder.AddComponentParameter(22, "Message", "No process definitions.");
                builder.AddComponentParameter(23, "Hint", "Neither this workspace nor the product ships one on this instance. Publish via the authoring editor or the process_definition_publish op; it appears here once stored.");
                builder.AddComponentParameter(24, "Style", "padding:32px 16px");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "card p-0");
                foreach (var row in _rows)
                {
                    builder.OpenElement(27, "a");
                    builder.AddAttribute(28, "class", "row");
                    // The key is appended as-is, so a row keyed "onboarding" links to
                    // /admin/workflow/definitions/onboarding, a separate route from the editor's
                    // ?key= form.
                    builder.AddAttribute(29, "href", "/admin/workflow/definitions/" + row.Key);
                    builder.AddAttribute(30, "style", "padding:10px 14px;border-bottom:1px solid var(--divider);text-decoration:none;justify-content:space-between");

                    builder.OpenElement(31, "span");
                    builder.OpenComponent<GfIcon>(32);
                    builder.AddComponentParameter(33, "Name", "flow");
                    builder.AddComponentParameter(34, "Size", 13);
                    builder.CloseComponent();
                    builder.AddMarkupContent(35, "\r\n                        ");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "mono");
                    builder.AddAttribute(38, "style", "margin-left:8px");
                    builder.AddContent(39, row.Key);
                    builder.CloseElement();
                    // IsPlatform is checked first, so a platform row never shows the override chip
                    // even if ShadowedByTenantVersion is also true; a row with neither flag gets
                    // no chip.
                    if (row.IsPlatform)
                        builder.AddMarkupContent(40, "<span class=\"chip\" style=\"margin-left:8px\">platform</span>");
                    else if (row.ShadowedByTenantVersion)
                        builder.AddMarkupContent(41, "<span class=\"chip warn\" style=\"margin-left:8px\">overrides platform</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(42, "\r\n                    ");

                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "mono");
                    builder.AddAttribute(45, "style", "color:var(--text-2)");
                    // The summary reads like "v3 · 12 nodes · 15 arcs · 2 gw", with Transitions
                    // shown as arcs and Gateways as gw.
                    builder.AddContent(46, "v");
                    builder.AddContent(47, row.Version);
                    builder.AddMarkupContent(48, " · ");
                    builder.AddContent(49, row.Nodes);
                    builder.AddMarkupContent(50, " nodes · ");
                    builder.AddContent(51, row.Transitions);
                    builder.AddMarkupContent(52, " arcs · ");
                    builder.AddContent(53, row.Gateways);
                    builder.AddContent(54, " gw");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override async System.Threading.Tasks.Task OnInitializedAsync()
        {
            // Called once when the component initializes, so the list is not refetched on
            // re-render; a definition published elsewhere appears after the page is loaded again.
            _rows = await ProcessService.ListAsync();
        }
    }
}
