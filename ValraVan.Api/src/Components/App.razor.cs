/*
 * Renders the root HTML document. The head holds metadata, an inline script that applies stored
 * theme, density and accent hue, stylesheets and a HeadOutlet. The body hosts the Routes
 * component, the error banner and the script includes. HeadOutlet and Routes both get
 * InteractiveServer render mode, so pages run interactively over a server connection. The page
 * also defines window.valravanOAuth.openPopup, which opens an authorization popup and reports its
 * outcome to a .NET object by calling OnOAuthCallback.
 */
namespace ValraVan.Api.Components;

public class App : Microsoft.AspNetCore.Components.ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The sequence numbers (0 to 14) identify frames for diffing. They must stay unique and in
        // source order within this method, so any new frame needs its own number.
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", "en");
        // These are defaults only; the head script below replaces them with values from
        // localStorage when those values exist.
        __builder.AddAttribute(3, "data-theme", "light");
        __builder.AddAttribute(4, "data-density", "compact");
        __builder.OpenElement(5, "head");
        __builder.AddMarkupContent(6, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <base href=\"/\">\r\n    ");
        // The script runs synchronously inside head, so stored preferences are applied before the
        // body renders. Each key is applied only when it has a stored value.
        __builder.AddMarkupContent(7, "<script>\r\n        (function () {\r\n            try {\r\n                var d = document.documentElement;\r\n                var t = localStorage.getItem('gf-theme'); if (t) d.dataset.theme = t;\r\n                var den = localStorage.getItem('gf-density'); if (den) d.dataset.density = den;\r\n                var h = localStorage.getItem('gf-accent-h'); if (h) d.style.setProperty('--accent-h', h);\r\n            } catch (e) { /* localStorage unavailable (prerender / privacy mode) */ }\r\n        })();\r\n    </script>\r\n    <link href=\"https://fonts.googleapis.com/css2?family=IBM+Plex+Sans:wght@400;500;600;700&family=IBM+Plex+Mono:wght@400;500;600&family=Roboto:wght@300;400;500;700&display=swap\" rel=\"stylesheet\">\r\n    <link rel=\"stylesheet\" href=\"_content/ValraVan.UI/css/app.css\">\r\n    ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.HeadOutlet>(8);
        // Interactive mode lets pages change head content after the first render.
        Microsoft.AspNetCore.Components.IComponentRenderMode __arg0 = (Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer);
        __builder.AddComponentRenderMode(__arg0);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n");
        __builder.OpenElement(10, "body");
        __builder.OpenComponent<global::ValraVan.UI.Components.Routes>(11);
        Microsoft.AspNetCore.Components.IComponentRenderMode __arg1 = (Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer);
        __builder.AddComponentRenderMode(__arg1);
        __builder.CloseComponent();
        __builder.AddMarkupContent(12, "\r\n\r\n    ");
        // blazor.web.js drives the #blazor-error-ui banner. The scripts after it load from
        // ValraVan.UI static assets, except d3, which loads from its public host.
        __builder.AddMarkupContent(13, "<div id=\"blazor-error-ui\" class=\"blazor-error-ui\">\r\n        An unhandled error has occurred.\r\n        <a href class=\"reload\">Reload</a>\r\n        <a class=\"dismiss\">✖</a></div>\r\n\r\n    <script src=\"_framework/blazor.web.js\"></script>\r\n    <script src=\"https://d3js.org/d3.v7.min.js\"></script>\r\n    <script src=\"_content/ValraVan.UI/lib/force-graph.js\"></script>\r\n    <script src=\"_content/ValraVan.UI/lib/dagre.min.js\"></script>\r\n    <script src=\"_content/ValraVan.UI/lib/flow-diagram.js\"></script>\r\n    <script src=\"_content/ValraVan.UI/js/dispatch-sse.js\"></script>\r\n    <script src=\"_content/ValraVan.UI/js/gf-ui.js\"></script>\r\n    <script src=\"_content/ValraVan.UI/js/gf-splitter.js\"></script>\r\n    ");
        // openPopup centres a 600x700 window and reports 'error' at once if window.open returns
        // null. The message handler ignores other origins and any type except 'oauth-callback'. A
        // one-second poll watches for closing, and the handled flag prevents a second callback.
        // For example, if the user closes the popup before finishing, the next poll sees closed
        // with handled false and reports 'Authorization window was closed.'
        __builder.AddMarkupContent(14, "<script>\r\n    window.valravanOAuth = {\r\n        openPopup: function (url, dotNetRef) {\r\n            var w = 600, h = 700;\r\n            var left = (screen.width - w) / 2, top = (screen.height - h) / 2;\r\n            var popup = window.open(url, 'oauth-popup', 'width=' + w + ',height=' + h + ',left=' + left + ',top=' + top + ',scrollbars=yes');\r\n            if (!popup) { dotNetRef.invokeMethodAsync('OnOAuthCallback', 'error', 'Popup blocked. Please allow popups.'); return; }\r\n            var handled = false;\r\n            var handler = function (e) {\r\n                if (e.origin !== window.location.origin) return;\r\n                if (e.data && e.data.type === 'oauth-callback') {\r\n                    handled = true; window.removeEventListener('message', handler); clearInterval(poll);\r\n                    dotNetRef.invokeMethodAsync('OnOAuthCallback', e.data.status, e.data.message || '');\r\n                }\r\n            };\r\n            window.addEventListener('message', handler);\r\n            var poll = setInterval(function () {\r\n                if (popup.closed) { clearInterval(poll); window.removeEventListener('message', handler); if (!handled) dotNetRef.invokeMethodAsync('OnOAuthCallback', 'error', 'Authorization window was closed.'); }\r\n            }, 1000);\r\n        }\r\n    };\r\n    </script>");
        // Closes body and then html; each Open call above has a matching Close.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
