/*
 * Renders an admin page listing the lifecycle scheme ids that the injected scheme service reports.
 * The ids are fetched once in OnInitialized, which the framework runs before the first render.
 * BuildRenderTree then draws either an empty-state panel or a card with one link row per id. The
 * list is not reloaded after initialization.
 */
using System.Collections.Generic;
using ValraVan.UI.Kit;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Both Authorize attributes apply; the second limits access to users holding either the "admin" or
/// the "ValraVan-admin" role.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/lifecycle-schemes")]
public class LifecycleSchemes : ComponentBase
{
    [Inject] private IUiLifecycleSchemeService SchemeService { get; set; } = null!;
    /// <summary>
    /// Defaults to an empty array rather than null, so Count and foreach in BuildRenderTree work
    /// even before anything is assigned.
    /// </summary>
    private IReadOnlyList<string> _schemeIds = System.Array.Empty<string>();

    /// <summary>
    /// Runs once per component instance, and later renders reuse this snapshot, so schemes
    /// registered afterwards appear only when the page is created again.
    /// </summary>
    protected override void OnInitialized() => _schemeIds = SchemeService.KnownSchemeIds();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Lifecycle Schemes")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Lifecycle Schemes");
        builder.AddComponentParameter(6, "Crumb", "Workflow");
        builder.AddAttribute(7, "Meta", (RenderFragment)(meta => meta.AddMarkupContent(8,
            "<span>Authored state-machine schemes the lifecycle engine runs. Open one to view its states/transitions and publish a new version (lint-gated).</span>")));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n\r\n");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "page-body");
        // An empty list shows the GfEmptyState panel instead of an empty card, and any non-empty
        // list takes the else branch.
        if (_schemeIds.Count == 0)
        {
            builder.OpenComponent<GfEmptyState>(12);
            builder.AddComponentParameter(13, "Icon", "flow");
            builder.AddComponentParameter(14, "Message", "No built-in schemes registered.");
            builder.AddComponentParameter(15, "Hint", "Schemes are registered in code with the lifecycle engine and appear here once the host loads them.");
            builder.AddComponentParameter(16, "Style", "padding:32px 16px");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card p-0");
            // Every row reuses sequence numbers 19 to 30 and sets no key, so the renderer matches
            // rows by position when the list is diffed.
            foreach (var schemeId in _schemeIds)
            {
                builder.OpenElement(19, "a");
                builder.AddAttribute(20, "class", "row");
                // The id is appended as-is to the list route, so scheme "x" links to
                // "/admin/workflow/lifecycle-schemes/x".
                builder.AddAttribute(21, "href", "/admin/workflow/lifecycle-schemes/" + schemeId);
                builder.AddAttribute(22, "style", "padding:10px 14px;border-bottom:1px solid var(--divider);text-decoration:none");

                builder.OpenComponent<GfIcon>(23);
                builder.AddComponentParameter(24, "Name", "flow");
                builder.AddComponentParameter(25, "Size", 13);
                builder.CloseComponent();
                builder.AddMarkupContent(26, "\r\n                    ");

                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "mono");
                builder.AddAttribute(29, "style", "margin-left:8px");
                // AddContent writes the id as text, not markup, so it is displayed literally.
                builder.AddContent(30, schemeId);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
