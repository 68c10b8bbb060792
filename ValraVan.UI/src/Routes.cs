/*
 * Renders the app's root router, which resolves URLs to pages in the host assembly and in plugin
 * UI assemblies supplied by the injected catalog. A matched route renders through
 * AuthorizeRouteView with MainLayout as the default layout. Failed authorization either shows a
 * message to signed-in users or sends anonymous users to the login URL with their current path as
 * returnUrl. Unmatched URLs get a "Not Found" title and an empty-state panel inside MainLayout.
 * Both injected properties must be set before the first render, because the render method reads
 * them directly.
 */
namespace ValraVan.UI.Components
{
    /// <summary>
    /// Applies the default Authorize requirement to the router component itself. The per-page
    /// checks are done separately by AuthorizeRouteView below.
    /// </summary>
    [global::Microsoft.AspNetCore.Authorization.Authorize]
    public class Routes : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The Router invokes this Found fragment with the matched RouteData each time a URL
            // resolves to a page. It is handed to the Router at sequence 3.
            global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData> __arg0_0 = (global::Microsoft.AspNetCore.Components.RouteData routeData) => (__fragmentBuilder) =>
            {
                // AuthorizeRouteView evaluates the matched page's authorization attributes before
                // rendering it. It relies on a cascading authentication state being available.
                __fragmentBuilder.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(4);
                __fragmentBuilder.AddComponentParameter(5, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
                // Pages that declare no layout of their own are wrapped in MainLayout.
                __fragmentBuilder.AddComponentParameter(6, "DefaultLayout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(ValraVan.UI.Components.Layout.MainLayout)));
                // Runs when the page's authorization fails, with context holding the current
                // authentication state. For example, path "inbox?x=1" is escaped to
                // "%2Finbox%3Fx%3D1" in the login URL.
                __fragmentBuilder.AddAttribute(7, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) =>
                {
                    // A signed-in user who lacks the required role or policy sees a message
                    // instead of being sent to login.
                    if (context.User.Identity?.IsAuthenticated == true)
                    {
                        __builder2.AddContent(35, "You are not authorized to view this page.");
                        // Returning here skips the redirect, so a signed-in user stays on the
                        // current URL.
                        return;
                    }
                    // The current path relative to the base URI, e.g. "inbox?x=1", is passed as
                    // "/inbox?x=1", escaped, in the returnUrl parameter.
                    string returnUrl = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
                    // forceLoad makes the browser issue a full request, so the server handles the
                    // login URL instead of this router. This branch renders no markup.
                    NavigationManager.NavigateTo("/auth/login?returnUrl=" + global::System.Uri.EscapeDataString("/" + returnUrl), forceLoad: true);
                }
                ));
                __fragmentBuilder.CloseComponent();
                // Whitespace text placed between the route view and the focus component.
                __fragmentBuilder.AddMarkupContent(8, "\r\n        ");
                // After each navigation, focus moves to the first element matching ".page-title"
                // on the new page.
                __fragmentBuilder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(9);
                __fragmentBuilder.AddComponentParameter(10, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
                __fragmentBuilder.AddComponentParameter(11, "Selector", ".page-title");
                __fragmentBuilder.CloseComponent();
            }
            ;
            // Sequence numbers 0 to 35 identify each frame for render diffing. Each must stay
            // unique and tied to its position in this method.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(0);
            // The host's own assembly is always scanned for routes, whatever plugins are present.
            __builder.AddComponentParameter(1, "AppAssembly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(ValraVan.UI.Components.Routes).Assembly));
            // On a catalog instance, the first read of Assemblies runs the lazy scan of the base
            // directory. Later renders reuse the same list.
            __builder.AddComponentParameter(2, "AdditionalAssemblies", PluginUiCatalog.Assemblies);
            // The sequence jumps from 3 to 12 here because numbers 4 to 11 are used inside the
            // Found fragment.
            __builder.AddAttribute(3, "Found", __arg0_0);
            // Rendered when no scanned assembly has a page matching the URL.
            __builder.AddAttribute(12, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((__fragmentBuilder) =>
            {
                // Sets the document title to "Not Found".
                __fragmentBuilder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(13);
                __fragmentBuilder.AddAttribute(14, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.AddContent(15, "Not Found");
                }
                ));
                __fragmentBuilder.CloseComponent();
                __fragmentBuilder.AddMarkupContent(16, "\r\n        ");
                // With no page type to carry a layout, the not-found content is wrapped in
                // MainLayout explicitly.
                __fragmentBuilder.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(17);
                __fragmentBuilder.AddComponentParameter(18, "Layout", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(ValraVan.UI.Components.Layout.MainLayout)));
                __fragmentBuilder.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenElement(20, "div");
                    __builder2.AddAttribute(21, "class", "page-body");
                    // Receives an icon name, message, hint and inline style as parameters, plus
                    // child content holding a link back to the site root.
                    __builder2.OpenComponent<ValraVan.UI.Kit.GfEmptyState>(22);
                    __builder2.AddComponentParameter(23, "Icon", "bolt");
                    __builder2.AddComponentParameter(24, "Message", "Page not found");
                    __builder2.AddComponentParameter(25, "Hint", "Sorry, there's nothing at this address.");
                    __builder2.AddComponentParameter(26, "Style", "padding:80px 24px;max-width:520px;margin:0 auto");
                    __builder2.AddAttribute(27, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.OpenElement(28, "a");
                        __builder3.AddAttribute(29, "class", "btn accent");
                        __builder3.AddAttribute(30, "href", "/");
                        __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(31);
                        __builder3.AddComponentParameter(32, "Name", "home");
                        __builder3.AddComponentParameter(33, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
                        __builder3.CloseComponent();
                        __builder3.AddContent(34, " Go home");
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
                ));
                __fragmentBuilder.CloseComponent();
            }
            ));
            // Every Open call must be matched by a Close in nesting order, or the render tree
            // frames become invalid.
            __builder.CloseComponent();
        }
        #pragma warning restore 1998

        /// <summary>
        /// The framework sets injected properties before the first render. The default! initializer
        /// only silences null warnings.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Inject]
        private ValraVan.UI.Services.PluginUiAssemblyCatalog PluginUiCatalog { get; set; } = default!;
        /// <summary>
        /// Supplies the current URI for returnUrl and performs the forced login redirect.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Inject]
        private global::Microsoft.AspNetCore.Components.NavigationManager NavigationManager { get; set; } = default!;
    }
}
