/*
 * Renders the admin home page: a page title, a header bar, and one card per navigation group from
 * AdminMenuManifest.Grouped, each card listing that group's entries as links with an icon, a label
 * and an optional description. The whole tree is built by hand in BuildRenderTree, so what the
 * cards show follows directly from the manifest's groups and items, in the order they are
 * enumerated.
 */
namespace ValraVan.UI.Components.Pages;

using ValraVan.UI.Abstractions.Navigation;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// The /admin home — a read-only map of the admin console, generated from the
/// <see cref="AdminMenuManifest"/> so it can never drift from the navigation groups.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin")]
public class AdminLanding : ComponentBase
{
    /// <summary>
    /// Sequence numbers are fixed per source position and repeat on every loop pass, as Blazor's
    /// diffing expects; entries carry no keys, so re-renders match cards and links by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(title =>
        {
            title.AddContent(2, "Administration");
        }));
        builder.CloseComponent();
        // Whitespace-only markup between the title and the bar, kept in the tree as text.
        builder.AddMarkupContent(3, "\r\n\r\n\r\n");

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Administration");
        builder.AddComponentParameter(6, "Crumb", "Admin");
        builder.AddAttribute(7, "Meta", new RenderFragment(meta =>
        {
            meta.AddMarkupContent(8, "<span>Everything tenant-wide: what runs, how work flows, what the rules are, and whether it's healthy.</span>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n\r\n");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "page-body");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "admin-map");

        // Each group becomes a card with a header row followed by one anchor per item.
        foreach (var group in AdminMenuManifest.Grouped)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "card admin-map-card");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "row mb-8");
            builder.AddAttribute(18, "style", "gap:6px;align-items:center");
            // The group icon is optional; without it the header row shows only the label.
            if (group.Icon is not null)
            {
                builder.OpenComponent<GfIcon>(19);
                builder.AddComponentParameter(20, "Name", group.Icon);
                builder.AddComponentParameter(21, "Size", 14);
                builder.CloseComponent();
            }
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "uppercase-label");
            // A group without a name takes its first item's label as the heading, so this line
            // needs a nameless group to contain at least one item.
            builder.AddContent(24, group.Name ?? group.Items[0].Label);
            builder.CloseElement();
            builder.CloseElement();

            foreach (var entry in group.Items)
            {
                builder.OpenElement(25, "a");
                builder.AddAttribute(26, "class", "admin-map-entry");
                // The route is used as the link target as given, so entries navigate like ordinary
                // anchors.
                builder.AddAttribute(27, "href", entry.Route);

                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "sb-item-icon");
                // Unlike the group icon, an entry icon is always rendered, whatever entry.Icon
                // holds.
                builder.OpenComponent<GfIcon>(30);
                builder.AddComponentParameter(31, "Name", entry.Icon);
                builder.AddComponentParameter(32, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n                        ");

                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "class", "admin-map-entry-label");
                builder.AddContent(36, entry.Label);
                builder.CloseElement();

                // The description span is left out entirely when there is no description, rather
                // than rendered empty.
                if (entry.Description is not null)
                {
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "class", "admin-map-entry-desc");
                    builder.AddContent(39, entry.Description);
                    builder.CloseElement();
                }

                // Closes the anchor; the next two closes end the card and, after the loop, the map
                // and page-body divs.
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
