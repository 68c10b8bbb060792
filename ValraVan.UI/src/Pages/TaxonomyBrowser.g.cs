#pragma warning disable 1591

namespace ValraVan.UI.Components.Pages
{
    using System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Authorization;
    using ValraVan.UI.Kit;
    using ValraVan.UI.Abstractions;
    using ValraVan.UI.Abstractions.Models;
    using ValraVan.UI.Abstractions.Services;

    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute]
    [global::Microsoft.AspNetCore.Authorization.AuthorizeAttribute(Roles = "admin,ValraVan-admin")]
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/admin/taxonomy")]
    public class TaxonomyBrowser : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        private global::Microsoft.AspNetCore.Components.Web.ErrorBoundary _errorBoundary;

        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, "Taxonomy Browser");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.ErrorBoundary>(4);
            __builder.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::ValraVan.UI.Kit.PageBar>(6);
                __builder2.AddComponentParameter(7, "Title", "Taxonomy");
                __builder2.AddComponentParameter(8, "Crumb", "Administration");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(9, "\r\n        ");
                __builder2.OpenElement(10, "div");
                __builder2.AddAttribute(11, "class", "page-body");
                __builder2.AddMarkupContent(12, "<div style=\"font-size:12px;color:var(--text-2);margin-bottom:14px\">\r\n                Domain concept mappings across plugins — canonical names are the common vocabulary.\r\n            </div>");
                if (_loading)
                {
                    __builder2.AddMarkupContent(13, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
                }
                else
                {
                    __builder2.OpenElement(14, "div");
                    __builder2.AddAttribute(15, "class", "card");
                    __builder2.AddAttribute(16, "style", "padding:12px;margin-bottom:16px;max-width:520px");
                    __builder2.OpenElement(17, "div");
                    __builder2.AddAttribute(18, "class", "input-icon");
                    __builder2.OpenComponent<global::ValraVan.UI.Kit.GfIcon>(19);
                    __builder2.AddComponentParameter(20, "Name", "search");
                    __builder2.AddComponentParameter(21, "Size", 13);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(22, "\r\n                        ");
                    __builder2.OpenElement(23, "input");
                    __builder2.AddAttribute(24, "class", "input");
                    __builder2.AddAttribute(25, "placeholder", "Search canonical, plugin, term…");
                    __builder2.AddAttribute(26, "value", global::Microsoft.AspNetCore.Components.BindConverter.FormatValue(
                                          _search
                    ));
                    __builder2.AddAttribute(27, "oninput", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _search = __value, _search));
                    __builder2.SetUpdatesAttributeName("value");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    if (!FilteredTerms.Any())
                    {
                        __builder2.OpenComponent<global::ValraVan.UI.Kit.GfEmptyState>(28);
                        __builder2.AddComponentParameter(29, "Icon", "taxonomy");
                        __builder2.AddComponentParameter(30, "Message", 
                                                _terms.Count == 0 ? "No taxonomy terms registered." : "No terms match the search."
                        );
                        __builder2.AddComponentParameter(31, "Hint", 
                                        _terms.Count == 0 ? "Plugins declare mappings in their manifest." : null
                        );
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.OpenElement(32, "div");
                        __builder2.AddAttribute(33, "class", "card p-0");
                        __builder2.OpenElement(34, "table");
                        __builder2.AddAttribute(35, "class", "table");
                        __builder2.AddMarkupContent(36, "<thead><tr><th style=\"width:220px\">Canonical</th>\r\n                                    <th class=\"w-180\">Plugin</th>\r\n                                    <th>Plugin term</th></tr></thead>\r\n                            ");
                        __builder2.OpenElement(37, "tbody");
                             foreach (var group in FilteredTerms.GroupBy(t => t.CanonicalName).OrderBy(g => g.Key))
                            {
                                __builder2.OpenElement(38, "tr");
                                __builder2.OpenElement(39, "td");
                                __builder2.AddAttribute(40, "colspan", "3");
                                __builder2.AddAttribute(41, "style", "background:var(--surface-2);padding:8px 14px");
                                __builder2.OpenElement(42, "span");
                                __builder2.AddAttribute(43, "class", "mono");
                                __builder2.AddAttribute(44, "style", "font-weight:600;color:var(--accent-text)");
                                __builder2.OpenComponent<global::ValraVan.UI.Kit.GfIcon>(45);
                                __builder2.AddComponentParameter(46, "Name", "hash");
                                __builder2.AddComponentParameter(47, "Size", 11);
                                __builder2.CloseComponent();
                                __builder2.AddContent(48, " ");
                                __builder2.AddContent(49, 
                                               group.Key
                                );
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(50, "\r\n                                            ");
                                __builder2.OpenElement(51, "span");
                                __builder2.AddAttribute(52, "class", "muted");
                                __builder2.AddAttribute(53, "style", "margin-left:8px;font-size:11px");
                                __builder2.AddContent(54, 
                                                           group.Count()
                                );
                                __builder2.AddContent(55, " mapping");
                                __builder2.AddContent(56, 
                                                                            group.Count() == 1 ? "" : "s"
                                );
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                 foreach (var term in group)
                                {
                                    __builder2.OpenElement(57, "tr");
                                    __builder2.OpenElement(58, "td");
                                    __builder2.AddAttribute(59, "class", "mono dim");
                                    __builder2.AddAttribute(60, "style", "padding-left:28px");
                                    __builder2.AddContent(61, 
                                                      term.CanonicalName
                                    );
                                    __builder2.CloseElement();
                                    __builder2.AddMarkupContent(62, "\r\n                                            ");
                                    __builder2.OpenElement(63, "td");
                                    __builder2.OpenElement(64, "span");
                                    __builder2.AddAttribute(65, "class", "chip accent");
                                    __builder2.AddContent(66, 
                                                           term.PluginKey
                                    );
                                    __builder2.CloseElement();
                                    __builder2.CloseElement();
                                    __builder2.AddMarkupContent(67, "\r\n                                            ");
                                    __builder2.OpenElement(68, "td");
                                    __builder2.AddAttribute(69, "class", "mono");
                                    __builder2.AddContent(70, 
                                                 term.PluginTerm
                                    );
                                    __builder2.CloseElement();
                                    __builder2.CloseElement();
                                }
                            }
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                }
                __builder2.CloseElement();
            }
            ));
            __builder.AddAttribute(71, "ErrorContent", (global::Microsoft.AspNetCore.Components.RenderFragment<System.Exception>)((ex) => (__builder2) => {
                __builder2.OpenElement(72, "div");
                __builder2.AddAttribute(73, "class", "card");
                __builder2.AddAttribute(74, "style", "padding:14px;margin:16px;color:var(--danger-text)");
                __builder2.AddMarkupContent(75, "\r\n            An error occurred loading this page.\r\n            ");
                __builder2.OpenElement(76, "button");
                __builder2.AddAttribute(77, "class", "btn btn-sm");
                __builder2.AddAttribute(78, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _errorBoundary?.Recover()));
                __builder2.AddContent(79, "Retry");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.AddComponentReferenceCapture(80, (__value) => {
                   _errorBoundary = (global::Microsoft.AspNetCore.Components.Web.ErrorBoundary)__value;
            }
            );
            __builder.CloseComponent();
        }
        #pragma warning restore 1998

    [Inject] private IUiTaxonomyService TaxonomyService { get; set; } = default!;

    private bool _loading = true;
    private string _search = "";
    private List<UiTaxonomyTerm> _terms = [];

    protected override void OnInitialized()
    {
        _terms = TaxonomyService.GetAllTerms().ToList();
        _loading = false;
    }

    private IEnumerable<UiTaxonomyTerm> FilteredTerms
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_search))
                return _terms.Where(t =>
                    t.CanonicalName.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
                    t.PluginTerm.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
                    t.PluginKey.Contains(_search, StringComparison.OrdinalIgnoreCase));
            return _terms;
        }
    }
    }
}
#pragma warning restore 1591
