/*
 * Renders the signed-in application shell: a top bar with scope switchers, a sidebar whose
 * contents follow the current URL, and a main area that hosts the routed page inside an error
 * boundary. The current path drives most of the markup: UpdateSidebarScope parses it into a
 * sidebar scope, a plugin key and inbox filter values, and the class and label properties compare
 * it against the /admin, /apps/{key} and workspace prefixes. Plugins, plugin pages and the unread
 * and unseen counts come from the layout service through RefreshLayoutDataAsync, which runs at
 * start-up, on each tick of a 15-second timer, on each InboxItemEmitted push relayed from
 * JavaScript, and whenever an /inbox URL is reached. Navigation events close the drawer and menus,
 * reset the error boundary and reparse the path; Dispose unhooks the navigation handler and
 * releases the timer and the JS object reference.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using System.Text.Json;

namespace ValraVan.UI.Components.Layout;

[Authorize]
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Used only by OnInboxItemPushed, to pop a toast with the pushed item's title.
    /// </summary>
    [Inject] private GfToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Used only to tell the server the current user's inbox has been seen, before the badge counts
    /// are reloaded.
    /// </summary>
    [Inject] private IUiSettingsService Settings { get; set; } = default!;
    [Inject] private GfLocalizer L { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Source of the plugin list, plugin page links and both inbox counts; every read goes through
    /// RefreshLayoutDataAsync, which swallows its failures.
    /// </summary>
    [Inject] private IUiLayoutService LayoutService { get; set; } = default!;
    /// <summary>
    /// Read synchronously for the sign-in flag, display name, addresses and user id; nothing here
    /// awaits an authentication state task.
    /// </summary>
    [Inject] private IIdentityContext Identity { get; set; } = default!;
    /// <summary>
    /// Looked up per plugin key while rendering the plugin sidebar, to find an optional component
    /// type the plugin contributes.
    /// </summary>
    [Inject] private PluginUiAssemblyCatalog PluginUiCatalog { get; set; } = default!;

    /// <summary>
    /// Filled by the component reference capture on the ErrorBoundary around Body; it stays null
    /// until that boundary has rendered once, hence the null-conditional Recover calls.
    /// </summary>
    private ErrorBoundary? _errorBoundary;

    // Topbar / scope chip
    private string _currentPath = "/";
    /// <summary>
    /// Holds exactly one of "home", "admin" or "plugin", set by UpdateSidebarScope; the sidebar
    /// branch in BuildRenderTree compares against these literal strings, so any new scope must be
    /// added in both places.
    /// </summary>
    private string _sidebarScope = "home";

    // Apps-pill rendering (≤3 plugins inline, >3 collapses to a dropdown).
    private const int AppsPillThreshold = 3;
    /// <summary>
    /// Only read when more than AppsPillThreshold plugins are loaded; with three or fewer the
    /// dropdown markup is never emitted, so a stale true value has no visible effect.
    /// </summary>
    private bool _appsMenuOpen;

    // Scope-button bottom sheet: clicking the current-scope button opens it.
    private bool _scopeSheetOpen;

    // User details
    private string _userName = "";
    /// <summary>
    /// Prefers Identity.PreferredAddress over Identity.Email and falls back to an empty string, so
    /// the footer never renders null.
    /// </summary>
    private string _userEmail = "";
    /// <summary>
    /// Stays "?" for anonymous users because ComputeInitials only runs when the user is
    /// authenticated.
    /// </summary>
    private string _initials = "?";

    // Plugin state
    private List<UiPluginInfo> _loadedPlugins = new();
    /// <summary>
    /// The second path segment of an /apps/{key}/... URL, taken verbatim from the URL; null outside
    /// plugin scope or when the URL is just /apps/.
    /// </summary>
    private string? _currentPluginKey;

    // Inbox sidebar filter state (query params from URL)
    private string? _inboxSource;
    /// <summary>
    /// These four mirror the source, kind, subtype and view query values while the path is under
    /// /inbox, and are all reset to null elsewhere so the filter tree never shows a stale
    /// selection.
    /// </summary>
    private string? _inboxKind;
    private string? _inboxSubtype;
    private string? _inboxView;

    // Auth state
    private bool _isAuthenticated;
    /// <summary>
    /// Set from whether Identity.Email is non-blank; when false for a signed-in user the banner
    /// pointing to /admin/settings is rendered.
    /// </summary>
    private bool _otpReady;

    // Inbox badge count
    private int _inboxCount;
    /// <summary>
    /// Two separate counters: _inboxCount is the unread count that drives the sidebar Inbox badge,
    /// _unseenCount is the unseen count that drives the bell in the footer.
    /// </summary>
    private int _unseenCount;

    // Layout data fetched from the layout service
    private UiLayoutData? _layoutData;

    // Periodic refresh so badge updates regardless of URL changes (e.g. Ctrl+F5)
    private System.Threading.Timer? _badgeRefreshTimer;

    // ── Mobile drawer state ─────────────────────────────────────────────────
    // The drawer is the offcanvas variant of the desktop sidebar. When this
    // flag is true we add the --open class and a scrim so taps outside
    // dismiss the drawer.
    private bool _drawerOpen;

    // Per-group collapse state for the admin sidebar tree. Lives on the
    // layout so it survives sidebar re-renders; tenant / plugin scopes
    // never populate it because they only emit flat single-level links.
    private readonly HashSet<string> _collapsedAdminGroups = new(StringComparer.Ordinal);

    // ── SSE badge refresh ─────────────────────────────────────────────────────
    private DotNetObjectReference<MainLayout>? _sseRef;
    /// <summary>
    /// Guards against opening the SSE stream twice; it is set before the JS call and put back to
    /// false if that call throws a JSException.
    /// </summary>
    private bool _sseConnected;

    // ── Render tree ──────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The toast host sits outside the .app-next container, so toasts added by
        // OnInboxItemPushed appear regardless of which sidebar scope is rendered.
        __builder.OpenComponent<ValraVan.UI.Components.Shared.GfToastHost>(0);
        __builder.CloseComponent();
        __builder.AddMarkupContent(1, "\n\n");
        __builder.OpenElement(2, "a");
        __builder.AddAttribute(3, "class", "skip-link");
        __builder.AddAttribute(4, "href", "#main-content");
        // The skip link targets the "main-content" id given to the main element further down;
        // renaming one side breaks keyboard skip navigation.
        __builder.AddContent(5, L["nav.skip_to_content"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n\n");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "app-next");
        __builder.OpenElement(9, "header");
        __builder.AddAttribute(10, "class", "app-next-topbar");
        __builder.OpenElement(11, "button");
        __builder.AddAttribute(12, "type", "button");
        __builder.AddAttribute(13, "class", "nav-hamburger");
        // Label and aria-expanded both follow _drawerOpen, so assistive technology announces the
        // action the next click will perform (close when open, open when closed).
        __builder.AddAttribute(14, "aria-label", _drawerOpen ? L["nav.close_navigation"] : L["nav.open_navigation"]);
        __builder.AddAttribute(15, "aria-expanded", _drawerOpen ? "true" : "false");
        // ToggleDrawer flips the flag; OnLocationChanged and the drawer scrim both force it back
        // to false.
        __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
        __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(17);
        // The icon mirrors the drawer state: "x" while open, "list" while closed.
        __builder.AddComponentParameter(18, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_drawerOpen ? "x" : "list"));
        __builder.AddComponentParameter(19, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(16));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n        ");
        __builder.AddMarkupContent(21, "<div class=\"brand\"><div class=\"brand-logo\">G/</div>\n            <div class=\"brand-name\">ValraVan</div>\n            <div class=\"brand-tag\">prod</div></div>\n\n        ");

        // .topnav holds the scope switchers. Each anchor / button is its own
        // scope destination.
        __builder.OpenElement(22, "nav");
        // Everything up to the matching CloseElement after the Apps block lives in this nav, so
        // the plugin anchors and the Apps dropdown sit beside the Home anchor.
        __builder.AddAttribute(23, "class", "topnav");
        __builder.AddAttribute(24, "aria-label", "Workspace scope switchers");
        //   Home / workspace anchor.
        __builder.OpenElement(25, "a");
        // HomeTopnavClass lights this anchor only for "/", "/landscape" and the /continuum,
        // /agents and /inbox prefixes, so admin and plugin URLs leave it dim.
        __builder.AddAttribute(26, "class", HomeTopnavClass);
        __builder.AddAttribute(27, "href", "/");
        __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(28);
        __builder.AddComponentParameter(29, "Name", "home");
        __builder.AddComponentParameter(30, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
        __builder.CloseComponent();
        __builder.AddMarkupContent(31, "\n                ");
        __builder.OpenElement(32, "span");
        __builder.AddContent(33, L["nav.home"]);
        __builder.CloseElement();
        __builder.CloseElement();

        // ── Apps ────────────────────────────────────────────────────────
        // ≤ AppsPillThreshold plugins: each gets its own topnav-anchor.
        // > threshold: one collapsed 'Apps' button that opens a dropdown
        //   sheet listing every plugin (so the topnav doesn't blow up).
        if (_loadedPlugins.Count <= AppsPillThreshold)
        {
            // With zero plugins this loop emits nothing and the else-if below is skipped too, so
            // no Apps control appears at all; with two plugins, for example, two inline anchors
            // are rendered.
            foreach (var plugin in _loadedPlugins)
            {
                // The key is copied into a local so the href and the IsAppActive check for this
                // iteration use the same value.
                var key = plugin.Key;
                __builder.OpenElement(34, "a");
                // IsAppActive matches /apps/{key} exactly or /apps/{key}/..., so a key "foo" does
                // not light up for /apps/foobar.
                __builder.AddAttribute(35, "class", IsAppActive(key) ? "topnav-anchor active" : "topnav-anchor");
                // The key is concatenated unescaped, so the link targets exactly the path
                // UpdateSidebarScope later splits back into the key.
                __builder.AddAttribute(36, "href", "/apps/" + key);
                __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(37);
                __builder.AddComponentParameter(38, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(MapPluginIcon(plugin.Icon)));
                __builder.AddComponentParameter(39, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
                __builder.CloseComponent();
                __builder.AddMarkupContent(40, "\n                        ");
                __builder.OpenElement(41, "span");
                __builder.AddContent(42, plugin.DisplayName);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else if (_loadedPlugins.Count > 0)
        {
            // Reached with four or more plugins: one button replaces the per-plugin anchors and
            // toggles the dropdown.
            __builder.OpenElement(43, "button");
            __builder.AddAttribute(44, "type", "button");
            // CurrentAppPlugin is the first loaded plugin whose key matches the URL, so the button
            // is highlighted whenever any plugin page is open.
            __builder.AddAttribute(45, "class", CurrentAppPlugin is not null ? "topnav-anchor active" : "topnav-anchor");
            __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _appsMenuOpen = !_appsMenuOpen));
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(47);
            __builder.AddComponentParameter(48, "Name", "plug");
            __builder.AddComponentParameter(49, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
            __builder.CloseComponent();
            __builder.AddMarkupContent(50, "\n                    ");
            __builder.OpenElement(51, "span");
            // When a plugin is active its name is appended after a colon, e.g. "Apps: Search", so
            // the collapsed control still shows where the user is.
            __builder.AddContent(52, CurrentAppPlugin is null ? L["nav.apps"] : L["nav.apps"] + ": " + CurrentAppPlugin.DisplayName);
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\n                    ");
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(54);
            __builder.AddComponentParameter(55, "Name", "chevD");
            __builder.AddComponentParameter(56, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(11));
            __builder.CloseComponent();
            __builder.CloseElement();

            // The backdrop and the menu are emitted only while the flag is true; there is no
            // hidden-but-present state to style.
            if (_appsMenuOpen)
            {
                // The full-screen backdrop catches clicks outside the menu and closes it.
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "ss-backdrop");
                __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _appsMenuOpen = false));
                __builder.CloseElement();
                __builder.AddMarkupContent(60, "\n                    ");
                __builder.OpenElement(61, "div");
                __builder.AddAttribute(62, "class", "topnav-apps-menu");

                foreach (var plugin in _loadedPlugins)
                {
                    var key = plugin.Key;
                    __builder.OpenElement(63, "a");
                    __builder.AddAttribute(64, "class", IsAppActive(key) ? "sb-item active" : "sb-item");
                    __builder.AddAttribute(65, "href", "/apps/" + key);
                    // Each menu link closes the menu itself; OnLocationChanged also clears
                    // _appsMenuOpen once the navigation completes.
                    __builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _appsMenuOpen = false));
                    __builder.OpenElement(67, "span");
                    __builder.AddAttribute(68, "class", "sb-item-icon");
                    __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(69);
                    __builder.AddComponentParameter(70, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(MapPluginIcon(plugin.Icon)));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(71, "\n                                ");
                    __builder.OpenElement(72, "span");
                    __builder.AddContent(73, plugin.DisplayName);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
        }
        // Closes the topnav element opened above, after either the inline anchors or the Apps
        // dropdown.
        __builder.CloseElement();

        __builder.AddMarkupContent(74, "\n\n        ");
        // Current-scope button; clicking it opens the scope bottom sheet.
        __builder.OpenElement(75, "button");
        __builder.AddAttribute(76, "type", "button");
        __builder.AddAttribute(77, "class", "scope-btn");
        __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scopeSheetOpen = true));
        __builder.AddAttribute(79, "aria-label", L["nav.switch_scope"]);
        __builder.OpenElement(80, "span");
        // CurrentScopeLabel picks the plugin name for App scope, the administration label for
        // Admin scope, and the workspace label otherwise.
        __builder.AddContent(81, CurrentScopeLabel);
        __builder.CloseElement();
        __builder.AddMarkupContent(82, "\n            ");
        __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(83);
        __builder.AddComponentParameter(84, "Name", "chevD");
        __builder.AddComponentParameter(85, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(11));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.AddMarkupContent(86, "\n\n        ");

        __builder.OpenElement(87, "div");
        __builder.AddAttribute(88, "class", "topbar-right");

        // Admin .topnav-anchor.
        __builder.OpenComponent<AuthorizeView>(89);
        // AuthorizeView treats the comma-separated Roles value as a list where membership in any
        // one role renders the Authorized fragment; users with neither role get no admin anchor.
        __builder.AddComponentParameter(90, "Roles", "admin,ValraVan-admin");
        __builder.AddAttribute(91, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => new RenderFragment(__builder2 =>
        {
            __builder2.OpenElement(92, "a");
            // AdminTopnavClass is active for any path starting with /admin, compared
            // case-insensitively.
            __builder2.AddAttribute(93, "class", AdminTopnavClass);
            __builder2.AddAttribute(94, "href", "/admin");
            __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(95);
            __builder2.AddComponentParameter(96, "Name", "settings");
            __builder2.AddComponentParameter(97, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(14));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(98, "\n                        ");
            __builder2.OpenElement(99, "span");
            __builder2.AddContent(100, L["nav.admin"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
        })));
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();

        // The sheet repeats the workspace, plugin and admin destinations as a single dialog, so a
        // narrow viewport can switch scope without the topnav.
        if (_scopeSheetOpen)
        {
            __builder.OpenElement(101, "div");
            // Tapping the scrim dismisses the sheet without navigating.
            __builder.AddAttribute(102, "class", "scope-sheet-scrim");
            __builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scopeSheetOpen = false));
            __builder.CloseElement();
            __builder.AddMarkupContent(104, "\n        ");
            __builder.OpenElement(105, "div");
            __builder.AddAttribute(106, "class", "scope-sheet");
            __builder.AddAttribute(107, "role", "dialog");
            __builder.AddAttribute(108, "aria-label", L["nav.switch_scope"]);
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "uppercase-label mb-8");
            __builder.AddContent(111, L["nav.switch_to"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\n            ");
            __builder.OpenElement(113, "a");
            // CurrentScopeKind checks /admin first, then whether any plugin matches, and falls
            // back to Workspace, so exactly one of the scope entries is marked active.
            __builder.AddAttribute(114, "class", (CurrentScopeKind == ScopeKind.Workspace) ? "sb-item active" : "sb-item");
            __builder.AddAttribute(115, "href", "/");
            __builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scopeSheetOpen = false));
            __builder.OpenElement(117, "span");
            __builder.AddAttribute(118, "class", "sb-item-icon");
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(119);
            __builder.AddComponentParameter(120, "Name", "home");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.OpenElement(121, "span");
            __builder.AddContent(122, L["nav.focus_workspace"]);
            __builder.CloseElement();
            __builder.CloseElement();
            // Unlike the topnav, this list shows every loaded plugin regardless of
            // AppsPillThreshold.
            foreach (var plugin in _loadedPlugins)
            {
                var key = plugin.Key;
                __builder.OpenElement(123, "a");
                __builder.AddAttribute(124, "class", IsAppActive(key) ? "sb-item active" : "sb-item");
                __builder.AddAttribute(125, "href", "/apps/" + key);
                __builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scopeSheetOpen = false));
                __builder.OpenElement(127, "span");
                __builder.AddAttribute(128, "class", "sb-item-icon");
                __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(129);
                __builder.AddComponentParameter(130, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(MapPluginIcon(plugin.Icon)));
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(131, "\n                    ");
                __builder.OpenElement(132, "span");
                __builder.AddContent(133, plugin.DisplayName);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The admin entry in the sheet uses the same role list as the topnav anchor, so both
            // appear or both are hidden.
            __builder.OpenComponent<AuthorizeView>(134);
            __builder.AddComponentParameter(135, "Roles", "admin,ValraVan-admin");
            __builder.AddAttribute(136, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => new RenderFragment(__builder2 =>
            {
                __builder2.OpenElement(137, "a");
                __builder2.AddAttribute(138, "class", (CurrentScopeKind == ScopeKind.Admin) ? "sb-item active" : "sb-item");
                __builder2.AddAttribute(139, "href", "/admin");
                __builder2.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _scopeSheetOpen = false));
                __builder2.OpenElement(141, "span");
                __builder2.AddAttribute(142, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(143);
                __builder2.AddComponentParameter(144, "Name", "settings");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.OpenElement(145, "span");
                __builder2.AddContent(146, L["nav.administration"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            })));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // The banner needs both flags: anonymous users never see it, and signed-in users see it
        // only while _otpReady is false.
        if (_isAuthenticated && !_otpReady)
        {
            __builder.OpenElement(147, "div");
            __builder.AddAttribute(148, "class", "otp-banner");
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(149);
            __builder.AddComponentParameter(150, "Name", "alert");
            __builder.AddComponentParameter(151, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
            __builder.CloseComponent();
            __builder.AddMarkupContent(152, "\n            ");
            __builder.OpenElement(153, "span");
            __builder.AddContent(154, L["banner.otp_not_configured"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(155, "\n            ");
            __builder.OpenElement(156, "a");
            __builder.AddAttribute(157, "href", "/admin/settings");
            __builder.AddAttribute(158, "style", "margin-left:auto");
            __builder.AddContent(159, L["nav.configure_in_settings"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(160, "div");
        __builder.AddAttribute(161, "class", "app-next-body");

        // The scrim is rendered only while the drawer is open; clicking it calls CloseDrawer.
        if (_drawerOpen)
        {
            __builder.OpenElement(162, "div");
            __builder.AddAttribute(163, "class", "drawer-scrim");
            __builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            __builder.CloseElement();
        }

        __builder.OpenElement(165, "aside");
        // The open modifier class is appended only while the drawer is open; the base class alone
        // is the closed state.
        __builder.AddAttribute(166, "class", "app-next-side " + (_drawerOpen ? "app-next-side--open" : ""));
        __builder.OpenElement(167, "div");
        __builder.AddAttribute(168, "class", "sb-scroll");

        // "home" is the default scope, chosen for every path that is neither /admin nor /apps/.
        if (_sidebarScope == "home")
        {
            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", "sb-section");
            __builder.OpenElement(171, "div");
            __builder.AddAttribute(172, "class", "sb-section-label");
            __builder.AddContent(173, L["nav.focus_workspace"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(174, "\n                    ");
            __builder.OpenComponent<NavLink>(175);
            __builder.AddComponentParameter(176, "class", "sb-item");
            __builder.AddComponentParameter(177, "href", "/landscape");
            __builder.AddComponentParameter(178, "ActiveClass", "active");
            __builder.AddAttribute(179, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(180, "span");
                __builder2.AddAttribute(181, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(182);
                __builder2.AddComponentParameter(183, "Name", "home");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(184, "\n                        ");
                __builder2.OpenElement(185, "span");
                __builder2.AddContent(186, L["nav.landscape"]);
                __builder2.OpenElement(187, "span");
                __builder2.AddAttribute(188, "class", "sb-item-desc");
                __builder2.AddContent(189, L["nav.landscape_desc"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(190, "\n                    ");
            __builder.OpenComponent<NavLink>(191);
            // The has-alert class is added only when the unread count is positive, and it shares
            // that test with the count bubble below.
            __builder.AddComponentParameter(192, "class", (_inboxCount > 0) ? "sb-item has-alert" : "sb-item");
            __builder.AddComponentParameter(193, "href", "/inbox");
            __builder.AddComponentParameter(194, "ActiveClass", "active");
            __builder.AddAttribute(195, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(196, "span");
                __builder2.AddAttribute(197, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(198);
                __builder2.AddComponentParameter(199, "Name", "inbox");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(200, "\n                        ");
                __builder2.OpenElement(201, "span");
                __builder2.AddContent(202, L["nav.inbox"]);
                __builder2.OpenElement(203, "span");
                __builder2.AddAttribute(204, "class", "sb-item-desc");
                __builder2.AddContent(205, L["nav.inbox_desc"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                // No bubble is rendered for zero unread items.
                if (_inboxCount > 0)
                {
                    __builder2.OpenElement(206, "span");
                    __builder2.AddAttribute(207, "class", "sb-item-count");
                    // Counts above 99 collapse to "99+"; 7 shows "7", 150 shows "99+".
                    __builder2.AddContent(208, (_inboxCount > 99) ? "99+" : _inboxCount.ToString());
                    __builder2.CloseElement();
                }
            }));
            __builder.CloseComponent();
            // The filter tree is nested under the Inbox link only while the path is inside /inbox;
            // the filter fields it reads are null everywhere else anyway.
            if (_currentPath.StartsWith("/inbox", StringComparison.OrdinalIgnoreCase))
            {
                __builder.OpenElement(209, "div");
                __builder.AddAttribute(210, "class", "sb-inbox-tree");
                __builder.OpenComponent<ValraVan.UI.Components.Shared.Inbox.InboxFilterTree>(211);
                __builder.AddComponentParameter(212, "Source", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_inboxSource));
                __builder.AddComponentParameter(213, "Kind", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_inboxKind));
                __builder.AddComponentParameter(214, "Subtype", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_inboxSubtype));
                __builder.AddComponentParameter(215, "ActiveViewName", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_inboxView));
                // Selections from the tree come back as a (source, kind, subtype) tuple and are
                // turned into an /inbox URL by NavigateInboxFilter.
                __builder.AddComponentParameter(216, "OnSelect", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<global::System.ValueTuple<string, string, string>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.ValueTuple<string, string, string>>(this, this.NavigateInboxFilter)));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.OpenComponent<NavLink>(217);
            __builder.AddComponentParameter(218, "class", "sb-item");
            __builder.AddComponentParameter(219, "href", "/continuum");
            __builder.AddComponentParameter(220, "ActiveClass", "active");
            __builder.AddAttribute(221, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(222, "span");
                __builder2.AddAttribute(223, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(224);
                __builder2.AddComponentParameter(225, "Name", "graph");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(226, "\n                        ");
                __builder2.OpenElement(227, "span");
                __builder2.AddContent(228, L["nav.continuum"]);
                __builder2.OpenElement(229, "span");
                __builder2.AddAttribute(230, "class", "sb-item-desc");
                __builder2.AddContent(231, L["nav.continuum_desc"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(232, "\n                    ");
            __builder.OpenComponent<NavLink>(233);
            __builder.AddComponentParameter(234, "class", "sb-item");
            __builder.AddComponentParameter(235, "href", "/agents");
            __builder.AddComponentParameter(236, "ActiveClass", "active");
            __builder.AddAttribute(237, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(238, "span");
                __builder2.AddAttribute(239, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(240);
                __builder2.AddComponentParameter(241, "Name", "agent");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.OpenElement(242, "span");
                __builder2.AddContent(243, L["nav.agent_sessions"]);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else if (_sidebarScope == "admin")
        {
            __builder.OpenComponent<AuthorizeView>(244);
            __builder.AddComponentParameter(245, "Roles", "admin,ValraVan-admin");
            __builder.AddAttribute(246, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => new RenderFragment(__builder2 =>
            {
                __builder2.OpenElement(247, "div");
                __builder2.AddAttribute(248, "class", "sb-section");
                __builder2.OpenElement(249, "div");
                __builder2.AddAttribute(250, "class", "sb-section-label");
                __builder2.AddContent(251, L["nav.administration"]);
                __builder2.CloseElement();
                // Groups from the admin menu manifest are rendered in manifest order; a group
                // without a Name becomes one top-level link, a named group becomes a collapsible
                // header followed by its items.
                foreach (var grp in Abstractions.Navigation.AdminMenuManifest.Grouped)
                {
                    if (grp.Name is null)
                    {
                        // Asset-info row.
                        var e = grp.Items[0];
                        __builder2.OpenComponent<NavLink>(252);
                        __builder2.AddComponentParameter(253, "class", "sb-item");
                        __builder2.AddComponentParameter(254, "href", e.Route);
                        // NavLinkMatch.All makes the link active only on an exact URL match, so an
                        // entry for a parent route does not stay lit on its child pages.
                        __builder2.AddComponentParameter(255, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
                        __builder2.AddComponentParameter(256, "ActiveClass", "active");
                        __builder2.AddAttribute(257, "ChildContent", (RenderFragment)((__builder3) =>
                        {
                            __builder3.OpenElement(258, "span");
                            __builder3.AddAttribute(259, "class", "sb-item-icon");
                            __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(260);
                            __builder3.AddComponentParameter(261, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(e.Icon));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                            __builder3.OpenElement(262, "span");
                            __builder3.AddContent(263, e.Label);
                            __builder3.CloseElement();
                        }));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        // Groups are expanded by default; a name present in the set means the user
                        // collapsed it.
                        var collapsed = _collapsedAdminGroups.Contains(grp.Name);

                        __builder2.OpenElement(264, "button");
                        __builder2.AddAttribute(265, "type", "button");
                        __builder2.AddAttribute(266, "class", "sb-item sb-group-header");
                        // The lambda captures grp from the foreach, which is a fresh variable per
                        // iteration, so each header toggles its own group.
                        __builder2.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAdminGroup(grp.Name)));
                        __builder2.OpenElement(268, "span");
                        __builder2.AddAttribute(269, "class", "sb-item-icon");
                        __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(270);
                        // Chevron right means collapsed, chevron down means expanded.
                        __builder2.AddComponentParameter(271, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(collapsed ? "chevR" : "chevD"));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        // The group icon is optional; a null Icon leaves just the chevron and the
                        // name.
                        if (grp.Icon is not null)
                        {
                            __builder2.OpenElement(272, "span");
                            __builder2.AddAttribute(273, "class", "sb-item-icon");
                            __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(274);
                            __builder2.AddComponentParameter(275, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(grp.Icon));
                            __builder2.CloseComponent();
                            __builder2.CloseElement();
                        }
                        __builder2.OpenElement(276, "span");
                        __builder2.AddContent(277, grp.Name);
                        __builder2.CloseElement();
                        __builder2.CloseElement();

                        // Collapsed groups emit only their header, so their items disappear from
                        // the tree rather than being hidden by CSS.
                        if (!collapsed)
                        {
                            foreach (var e in grp.Items)
                            {
                                __builder2.OpenComponent<NavLink>(278);
                                __builder2.AddComponentParameter(279, "class", "sb-item sb-subitem");
                                __builder2.AddComponentParameter(280, "href", e.Route);
                                __builder2.AddComponentParameter(281, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
                                __builder2.AddComponentParameter(282, "ActiveClass", "active");
                                __builder2.AddAttribute(283, "ChildContent", (RenderFragment)((__builder3) =>
                                {
                                    __builder3.OpenElement(284, "span");
                                    __builder3.AddAttribute(285, "class", "sb-item-icon");
                                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(286);
                                    __builder3.AddComponentParameter(287, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(e.Icon));
                                    __builder3.CloseComponent();
                                    __builder3.CloseElement();
                                    __builder3.OpenElement(288, "span");
                                    __builder3.AddContent(289, e.Label);
                                    __builder3.CloseElement();
                                }));
                                __builder2.CloseComponent();
                            }
                        }
                    }
                }
                __builder2.CloseElement();
            })));
            __builder.CloseComponent();
        }
        else if (_sidebarScope == "plugin" && _currentPluginKey != null)
        {
            // The base of the plugin's schema pages, used below to hide those pages from the
            // sidebar for one plugin.
            var schemaBase = $"/apps/{_currentPluginKey}/schema";
            // Only the plugin keyed "products" (case-insensitive) gets its schema pages filtered
            // out; every other plugin lists all of its pages.
            var isProductsSchemaView = string.Equals(_currentPluginKey, "products", StringComparison.OrdinalIgnoreCase);

            // Pages are matched on the "/apps/{key}/" prefix with the trailing slash, so key "foo"
            // never picks up pages of a plugin "foobar"; missing layout data yields an empty list.
            var schemaLinks = (_layoutData?.PluginPages
                                  .Where(p => p.Href.StartsWith($"/apps/{_currentPluginKey}/", StringComparison.OrdinalIgnoreCase))
                                  .ToList()
                              ?? new List<UiPluginNavItem>());
            // For "products", "/apps/products/schema" and "/apps/products/schema/tables" are
            // removed while "/apps/products/schemas" survives, because only the exact base or the
            // base plus "/" is excluded.
            var filteredSchemaLinks = isProductsSchemaView
                ? schemaLinks
                    .Where(p => !p.Href.Equals(schemaBase, StringComparison.OrdinalIgnoreCase)
                                && !p.Href.StartsWith(schemaBase + "/", StringComparison.OrdinalIgnoreCase))
                    .ToList()
                : schemaLinks;

            // The section label uses the matching plugin's display name and falls back to the raw
            // URL key when the plugin list does not contain it, for example before the first
            // layout load finishes.
            var pluginShortName = _loadedPlugins
                .FirstOrDefault(p => string.Equals(p.Key, _currentPluginKey, StringComparison.OrdinalIgnoreCase))
                ?.DisplayName ?? _currentPluginKey;

            __builder.OpenElement(290, "div");
            __builder.AddAttribute(291, "class", "sb-section");
            __builder.OpenElement(292, "div");
            __builder.AddAttribute(293, "class", "sb-section-label");
            __builder.AddContent(294, pluginShortName);
            __builder.CloseElement();

            // Each remaining page becomes a NavLink with default matching, so it also stays active
            // on URLs that extend its href.
            foreach (var p in filteredSchemaLinks)
            {
                __builder.OpenComponent<NavLink>(295);
                __builder.AddComponentParameter(296, "class", "sb-item");
                __builder.AddComponentParameter(297, "href", p.Href);
                __builder.AddComponentParameter(298, "ActiveClass", "active");
                __builder.AddAttribute(299, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.OpenElement(300, "span");
                    __builder2.AddAttribute(301, "class", "sb-item-icon");
                    __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(302);
                    __builder2.AddComponentParameter(303, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(MapPluginIcon(p.Icon)));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.OpenElement(304, "span");
                    __builder2.AddContent(305, p.Title);
                    __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }

            // Plugin-specific sidebar content comes from a component the
            // plugin registers in the UI assembly catalog; it is hosted here
            // through DynamicComponent.
            Type? sidebarComponent = PluginUiCatalog.SidebarComponentFor(_currentPluginKey);
            // A plugin without a registered sidebar component simply gets the page links above.
            if (sidebarComponent != null)
            {
                __builder.OpenComponent<DynamicComponent>(306);
                // DynamicComponent instantiates the type with no parameters, so a plugin sidebar
                // component has to find its state through injection or the URL.
                __builder.AddComponentParameter(307, "Type", sidebarComponent);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(308, "\n\n            ");
        __builder.OpenElement(309, "div");
        __builder.AddAttribute(310, "class", "sb-footer");

        // The footer switches on the identity flag read at initialisation: personal links, user
        // card, bell and sign-out for signed-in users, a sign-in button otherwise.
        if (_isAuthenticated)
        {
            __builder.OpenComponent<NavLink>(311);
            __builder.AddComponentParameter(312, "class", "sb-item");
            __builder.AddComponentParameter(313, "href", "/me/connections");
            __builder.AddComponentParameter(314, "ActiveClass", "active");
            __builder.AddAttribute(315, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(316, "span");
                __builder2.AddAttribute(317, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(318);
                __builder2.AddComponentParameter(319, "Name", "link");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.OpenElement(320, "span");
                __builder2.AddContent(321, L["nav.my_connections"]);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(322, "\n                    ");
            __builder.OpenComponent<NavLink>(323);
            __builder.AddComponentParameter(324, "class", "sb-item");
            __builder.AddComponentParameter(325, "href", "/me/preferences");
            __builder.AddComponentParameter(326, "ActiveClass", "active");
            __builder.AddAttribute(327, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(328, "span");
                __builder2.AddAttribute(329, "class", "sb-item-icon");
                __builder2.OpenComponent<ValraVan.UI.Kit.GfIcon>(330);
                __builder2.AddComponentParameter(331, "Name", "globe");
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.OpenElement(332, "span");
                __builder2.AddContent(333, L["nav.my_preferences"]);
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(334, "\n                    ");

            __builder.OpenElement(335, "div");
            __builder.AddAttribute(336, "class", "sb-user");
            __builder.OpenElement(337, "div");
            __builder.AddAttribute(338, "class", "sb-avatar");
            __builder.AddContent(339, _initials);
            __builder.CloseElement();
            __builder.AddMarkupContent(340, "\n                        ");
            __builder.OpenElement(341, "div");
            __builder.AddAttribute(342, "class", "sb-user-info");
            __builder.OpenElement(343, "div");
            __builder.AddAttribute(344, "class", "sb-user-name");
            __builder.AddContent(345, _userName);
            __builder.CloseElement();
            __builder.AddMarkupContent(346, "\n                            ");
            __builder.OpenElement(347, "div");
            __builder.AddAttribute(348, "class", "sb-user-email truncate");
            __builder.AddContent(349, _userEmail);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(350, "\n                        ");
            __builder.OpenElement(351, "a");
            // The has-unread class follows the unseen count, not the unread count used by the
            // sidebar badge.
            __builder.AddAttribute(352, "class", "btn btn-icon btn-sm ghost sb-notify " + ((_unseenCount > 0) ? "has-unread" : ""));
            __builder.AddAttribute(353, "href", "/inbox");
            __builder.AddAttribute(354, "title", L["nav.notifications"]);
            // The click marks the inbox as seen and reloads the counts while the href navigates;
            // arriving on /inbox also runs the same refresh through OnLocationChanged.
            __builder.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkInboxSeenAndRefreshAsync));
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(356);
            __builder.AddComponentParameter(357, "Name", "bell");
            __builder.AddComponentParameter(358, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
            __builder.CloseComponent();
            if (_unseenCount > 0)
            {
                __builder.OpenElement(359, "span");
                __builder.AddAttribute(360, "class", "sb-notify-count");
                // Same cap as the sidebar badge: anything above 99 reads "99+".
                __builder.AddContent(361, (_unseenCount > 99) ? "99+" : _unseenCount.ToString());
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(362, "\n                        ");
            __builder.OpenElement(363, "a");
            __builder.AddAttribute(364, "class", "btn btn-icon btn-sm ghost");
            // Sign-out is a plain link to the server endpoint.
            __builder.AddAttribute(365, "href", "/auth/logout");
            __builder.AddAttribute(366, "title", L["nav.sign_out"]);
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(367);
            __builder.AddComponentParameter(368, "Name", "logout");
            __builder.AddComponentParameter(369, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(370, "a");
            __builder.AddAttribute(371, "class", "btn");
            // After signing in the user is sent back to the root path, not to the page they were
            // on.
            __builder.AddAttribute(372, "href", "/auth/login?returnUrl=/");
            __builder.AddAttribute(373, "style", "width:100%;justify-content:center");
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(374);
            __builder.AddComponentParameter(375, "Name", "login");
            __builder.AddComponentParameter(376, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
            __builder.CloseComponent();
            __builder.AddContent(377, " ");
            __builder.AddContent(378, L["nav.sign_in"]);
            __builder.CloseElement();
        }

        __builder.CloseElement();

        __builder.CloseElement();

        __builder.AddMarkupContent(379, "\n\n        ");
        __builder.OpenElement(380, "main");
        __builder.AddAttribute(381, "class", "app-next-main");
        __builder.AddAttribute(382, "id", "main-content");

        // Only Body sits inside the boundary, so an exception in a page replaces the main area
        // while the top bar and sidebar keep working.
        __builder.OpenComponent<ErrorBoundary>(383);
        __builder.AddAttribute(384, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.AddContent(385, Body);
        }));
        __builder.AddAttribute(386, "ErrorContent", (RenderFragment<Exception>)((Exception context) => (__builder2) =>
        {
            __builder2.OpenElement(387, "div");
            __builder2.AddAttribute(388, "class", "page-body");
            __builder2.OpenComponent<GfEmptyState>(389);
            __builder2.AddComponentParameter(390, "Icon", "alert");
            __builder2.AddComponentParameter(391, "Message", "Something went wrong on this page");
            __builder2.AddComponentParameter(392, "Hint", "The error has been logged. You can retry, or navigate elsewhere — the rest of the app is unaffected.");
            __builder2.AddComponentParameter(393, "Style", "padding:80px 24px;max-width:560px;margin:0 auto");
            __builder2.AddAttribute(394, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.OpenElement(395, "button");
                __builder3.AddAttribute(396, "class", "btn accent");
                // Retry calls Recover on the captured boundary, which re-renders Body; the same
                // reset also happens on every navigation.
                __builder3.AddAttribute(397, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
                __builder3.OpenComponent<GfIcon>(398);
                __builder3.AddComponentParameter(399, "Name", "refresh");
                __builder3.AddComponentParameter(400, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(13));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(401, " Retry\n                            ");
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        // Stores the boundary instance so the Retry button and OnLocationChanged can call Recover
        // on it.
        __builder.AddComponentReferenceCapture(402, (global::System.Object __value) => {
            _errorBoundary = (ErrorBoundary)__value;
        });
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();

        __builder.CloseElement();

        __builder.AddMarkupContent(403, "\n\n");
        // The tweaks panel is rendered after the .app-next container, outside the body grid.
        __builder.OpenComponent<ValraVan.UI.Components.Shared.TweaksPanel>(404);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Bound to the hamburger; the drawer is closed again by the scrim, by any navigation, or by a
    /// second click.
    /// </summary>
    private void ToggleDrawer() => _drawerOpen = !_drawerOpen;

    /// <summary>
    /// Used by the scrim, which must only close the drawer, never open it.
    /// </summary>
    private void CloseDrawer() => _drawerOpen = false;

    /// <summary>
    /// Remove returns false when the name is absent, so the same call both expands and collapses:
    /// absent means expanded and gets added, present means collapsed and gets removed.
    /// </summary>
    private void ToggleAdminGroup(string name)
    {
        if (!_collapsedAdminGroups.Remove(name))
            _collapsedAdminGroups.Add(name);
    }

    /// <summary>
    /// Admin's topnav anchor. Admin is disjoint from the workspace and app
    /// scopes, so the admin button only lights up when the URL is already
    /// in /admin.
    /// </summary>
    private string AdminTopnavClass
        => _currentPath.StartsWith("/admin", StringComparison.OrdinalIgnoreCase)
            ? "topnav-anchor active"
            : "topnav-anchor";

    /// <summary>
    /// Home / workspace topnav anchor. Lights up on the workspace surfaces
    /// (Landscape, Inbox, Continuum, Agents). Admin/App/Home are disjoint,
    /// so the URL must be cleanly inside the workspace namespace for this
    /// to light up.
    /// </summary>
    private string HomeTopnavClass
        => (_currentPath == "/" ||
            _currentPath == "/landscape" ||
            _currentPath.StartsWith("/continuum", StringComparison.OrdinalIgnoreCase) ||
            _currentPath.StartsWith("/agents", StringComparison.OrdinalIgnoreCase) ||
            _currentPath.StartsWith("/inbox", StringComparison.OrdinalIgnoreCase))
            ? "topnav-anchor active"
            : "topnav-anchor";

    /// <summary>True when the current URL is /apps/{key} or /apps/{key}/..., starting AND ending exactly on the plugin boundary.</summary>
    private bool IsAppActive(string pluginKey)
        => string.Equals(_currentPath, $"/apps/{pluginKey}", StringComparison.OrdinalIgnoreCase) ||
           _currentPath.StartsWith($"/apps/{pluginKey}/", StringComparison.OrdinalIgnoreCase);

    /// <summary>The plugin currently in scope, or null when on workspace / admin.</summary>
    private UiPluginInfo? CurrentAppPlugin
        => _loadedPlugins.FirstOrDefault(p => IsAppActive(p.Key));

    /// <summary>Which of the three sibling scopes the current URL falls into.</summary>
    private ScopeKind CurrentScopeKind
        => _currentPath.StartsWith("/admin", StringComparison.OrdinalIgnoreCase)
            ? ScopeKind.Admin
            : CurrentAppPlugin is null ? ScopeKind.Workspace : ScopeKind.App;

    /// <summary>Label rendered in the current-scope button.</summary>
    private string CurrentScopeLabel => CurrentScopeKind switch
    {
        ScopeKind.App       => CurrentAppPlugin!.DisplayName,
        ScopeKind.Admin     => L["nav.administration"],
        _                   => L["nav.focus_workspace"],
    };

    /// <summary>
    /// Sets up identity data, the navigation subscription, the first layout load and the refresh
    /// timer; the SSE stream itself is opened later in OnAfterRenderAsync once JS interop is
    /// available.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribe to SSE pushes so the inbox badge updates instantly.
        // Reference disposed in Dispose(). Made before the first await: when the awaits below
        // yield, the first render (the only one that opens the stream) comes before they finish.
        _sseRef      = DotNetObjectReference.Create(this);
        // Reset alongside the reference so the first-render check in OnAfterRenderAsync sees a
        // reference and a closed stream.
        _sseConnected = false;

        // This is the first await, so the first render can run with default field values before
        // the identity and layout data below are filled in.
        await L.EnsureResolvedAsync();

        // Use the synchronous Identity context rather than GetAuthenticationStateAsync().
        _isAuthenticated = Identity.IsAuthenticated;
        // Anonymous users keep the empty name, the empty email and the "?" initials, and _otpReady
        // stays false, which the banner condition ignores for them.
        if (_isAuthenticated)
        {
            // A missing display name becomes "User", which ComputeInitials turns into "US".
            _userName    = Identity.DisplayName ?? "User";
            _userEmail   = Identity.PreferredAddress ?? Identity.Email ?? "";
            // Initials are derived from the display name after the fallback, so they are never
            // computed from null.
            _initials    = ComputeInitials(_userName);
            // Approximation: treat having an email as "OTP notifications ready".
            _otpReady    = !string.IsNullOrWhiteSpace(Identity.Email);
        }

        // Subscribed once here and removed in Dispose; without the removal the navigation manager
        // would keep calling into a disposed layout.
        Nav.LocationChanged += OnLocationChanged;
        // Nav.Uri is absolute, and AbsolutePath drops the query and fragment, so "/inbox?kind=x"
        // is stored as "/inbox" while the query is read separately.
        UpdateSidebarScope(new Uri(Nav.Uri).AbsolutePath);

        // Landing directly on the inbox clears the unseen state before loading counts; any other
        // start page only loads the layout data.
        if (_currentPath.StartsWith("/inbox", StringComparison.OrdinalIgnoreCase))
            await MarkInboxSeenAndRefreshAsync();
        else
            await RefreshLayoutDataAsync();

        // Periodic refresh, used as fallback alongside SSE.
        _badgeRefreshTimer = new System.Threading.Timer(
            _ => _ = InvokeAsync(async () => { await RefreshLayoutDataAsync(); StateHasChanged(); }),
            null,
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Fires after every render — including route changes. We only need to
    /// open the SSE stream once (on the first render), so gate on _sseConnected.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render may connect, and only when the reference exists and no connection
        // has been made yet; later renders return immediately.
        if (!firstRender || _sseConnected || _sseRef is null)
            return;

        // Set before the await so a render that runs while the JS call is pending cannot start a
        // second connection.
        _sseConnected = true;
        try
        {
            // The JS helper receives a connection key, the stream URL, the event type to listen
            // for, this component's reference and the name of the JSInvokable method to call,
            // which is OnInboxItemPushed below.
            await JS.InvokeVoidAsync(
                "DispatchSse.connectWithData",
                "inbox-sse",                          // connectionKey
                "/api/events/stream",                 // streamUrl
                "InboxItemEmitted",                   // shared contract event type
                (object)_sseRef,                      // .NET side reference
                "OnInboxItemPushed");                 // JS → C# callback method
        }
        catch (JSException)
        {
            // JS helper not yet loaded or connection failed.
            _sseConnected = false;
        }
    }

    /// <summary>
    /// Runs for every navigation, including the ones triggered by NavigateInboxFilter.
    /// </summary>
    private void OnLocationChanged(object? _, LocationChangedEventArgs args)
    {
        // Clears a captured page error so the newly routed page gets a fresh attempt instead of
        // the error panel.
        _errorBoundary?.Recover();
        // All three overlays are closed on navigation, so links inside the drawer, the Apps menu
        // or the scope sheet need no extra close handling.
        _drawerOpen = false;
        _appsMenuOpen = false;
        _scopeSheetOpen = false;
        // args.Location is absolute, so AbsolutePath yields the path without query or fragment, as
        // in OnInitializedAsync.
        UpdateSidebarScope(new Uri(args.Location).AbsolutePath);
        // Re-rendering is scheduled through InvokeAsync; the inbox case first marks the inbox seen
        // and reloads the counts, every other path just re-renders with the new scope.
        if (_currentPath.StartsWith("/inbox", StringComparison.OrdinalIgnoreCase))
            _ = InvokeAsync(async () => { await MarkInboxSeenAndRefreshAsync(); StateHasChanged(); });
        else
            _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Derives every URL-dependent field from one path; called with the path only, while the inbox
    /// query values are read from Nav.Uri.
    /// </summary>
    private void UpdateSidebarScope(string path)
    {
        _currentPath = path;

        if (path.StartsWith("/inbox", StringComparison.OrdinalIgnoreCase))
        {
            // Each value comes from the current URL's query string, case-insensitive on the key;
            // absent keys leave the field null.
            _inboxSource  = ReadQueryValue("source");
            _inboxKind    = ReadQueryValue("kind");
            _inboxSubtype = ReadQueryValue("subtype");
            _inboxView    = ReadQueryValue("view");
        }
        else
        {
            // Leaving the inbox clears all four filter fields in one chained assignment.
            _inboxSource = _inboxKind = _inboxSubtype = _inboxView = null;
        }

        // Admin is checked before /apps/, and anything else, including unknown paths, falls back
        // to the home scope.
        if (path.StartsWith("/admin", StringComparison.OrdinalIgnoreCase))
        {
            _sidebarScope    = "admin";
            _currentPluginKey = null;
        }
        else if (path.StartsWith("/apps/", StringComparison.OrdinalIgnoreCase))
        {
            _sidebarScope = "plugin";
            // "/apps/search/schema" trims to "apps/search/schema" and splits into ["apps",
            // "search", "schema"], giving key "search"; "/apps/" leaves only ["apps"], so the key
            // becomes null.
            var segs = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            _currentPluginKey = segs.Length >= 2 ? segs[1] : null;
        }
        else
        {
            _sidebarScope    = "home";
            _currentPluginKey = null;
        }
    }

    /// <summary>
    /// Builds the inbox URL from the selected tree node; empty or null parts are left out, and the
    /// view value is not carried over.
    /// </summary>
    private void NavigateInboxFilter((string? Source, string? Kind, string? Subtype) sel)
    {
        var parts = new List<string>();
        // Each value is percent-encoded, so a source of "a b" becomes "source=a%20b" and
        // ReadQueryValue decodes it back.
        if (!string.IsNullOrEmpty(sel.Source))  parts.Add("source="  + Uri.EscapeDataString(sel.Source));
        if (!string.IsNullOrEmpty(sel.Kind))    parts.Add("kind="    + Uri.EscapeDataString(sel.Kind));
        if (!string.IsNullOrEmpty(sel.Subtype)) parts.Add("subtype=" + Uri.EscapeDataString(sel.Subtype));
        // With no parts the target is bare "/inbox"; kind "mail" and subtype "x" give
        // "/inbox?kind=mail&subtype=x".
        Nav.NavigateTo(parts.Count > 0 ? "/inbox?" + string.Join("&", parts) : "/inbox");
    }

    /// <summary>
    /// Returns the decoded value of the first pair whose decoded key equals the given key ignoring
    /// case, "" for a key written without "=", and null when the key or the whole query is absent.
    /// </summary>
    private string? ReadQueryValue(string key)
    {
        // Reads the live navigation URL rather than taking a query argument, so it reflects
        // whatever URL the navigation manager holds at call time.
        var query = new Uri(Nav.Uri).Query;
        // An empty query string means no parameters at all.
        if (string.IsNullOrEmpty(query)) return null;
        // Empty segments such as the one in "a=1&&b=2" are dropped before parsing.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first "=" splits key from value, so "q=a=b" yields key "q" and value "a=b".
            var eq = pair.IndexOf('=');
            var k  = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
        }
        return null;
    }

    /// <summary>
    /// Shared by start-up, navigation to /inbox and the bell click.
    /// </summary>
    private async Task MarkInboxSeenAndRefreshAsync()
    {
        // Use the synchronous Identity context rather than GetAuthenticationStateAsync().
        if (!string.IsNullOrEmpty(Identity.UserId))
        {
            // Clear unseen on the server before refreshing the badge.
            await Settings.MarkInboxSeenAsync(Identity.UserId);
        }
        // The counts are reloaded even when there is no user id, so the badge still updates for a
        // session without one.
        await RefreshLayoutDataAsync();
    }

    /// <summary>
    /// Every failure is swallowed; the previous layout data, counts and plugin list stay in place,
    /// and callers then re-render with them.
    /// </summary>
    private async Task RefreshLayoutDataAsync()
    {
        try
        {
            // All four fields are assigned only after the call succeeds, so a failed call never
            // leaves them half-updated.
            var data = await LayoutService.GetLayoutDataAsync();
            _layoutData   = data;
            _inboxCount   = data.InboxUnreadCount;
            _unseenCount  = data.InboxUnseenCount;
            // The plugins are materialised into a new list, which the render loops and
            // CurrentAppPlugin then enumerate.
            _loadedPlugins = data.Plugins.ToList();
        }
        catch { /* layout data is best-effort */ }
    }

    /// <summary>
    /// Releases everything created in OnInitializedAsync: the navigation handler, the periodic
    /// timer whose callbacks re-enter through InvokeAsync, and the reference the JS SSE client
    /// calls back on.
    /// </summary>
    public void Dispose()
    {
        // Must mirror the subscription in OnInitializedAsync; the handler calls StateHasChanged on
        // this instance.
        Nav.LocationChanged -= OnLocationChanged;
        // Disposing the timer stops further ticks; the null-conditional covers disposal before the
        // timer was created.
        _badgeRefreshTimer?.Dispose();
        // Disposing the reference releases the .NET object the JS SSE client was handed for its
        // callbacks.
        _sseRef?.Dispose();
    }

    /// <summary>
    /// JS-callable entry point invoked by the SSE client (JS) when the server
    /// pushes a new <c>InboxItemEmitted</c> event.  Refresh the sidebar badge
    /// so the unread count updates without waiting for the 15-second timer.
    /// </summary>
    [JSInvokable]
    public async Task OnInboxItemPushed(string payload)
    {
        // Show a transient toast with the item title (if present).
        // JsonDocument lives outside the lambda — ref-locals can't be captured.
        string? title = null;
        // Parsing happens before switching to the renderer, and a malformed payload only loses the
        // toast, never the count refresh.
        try
        {
            // The document is disposed at the end of this try block; only the extracted string
            // leaves it.
            using var doc = JsonDocument.Parse(payload);
            // A title is used only when the root has a "title" property holding a JSON string;
            // numbers, null or nested objects are ignored.
            if (doc.RootElement.TryGetProperty("title", out var tEl)
                && tEl.ValueKind == JsonValueKind.String)
            {
                // GetString copies the value out, so the document can be released before the
                // lambda below runs.
                title = tEl.GetString();
            }
        }
        catch (JsonException) { /* malformed push - render the badge update anyway */ }

        // JS invokes this method outside the component's render context, so the toast, the data
        // refresh and the re-render are all marshalled through InvokeAsync.
        await InvokeAsync(async () =>
        {
            if (!string.IsNullOrWhiteSpace(title))
                Toasts.Add(title, "info", 4500);
            // Reloads all layout data, not just the counts, so a push can also bring in changed
            // plugin entries.
            await RefreshLayoutDataAsync();
            StateHasChanged();
        });
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static string ComputeInitials(string name)
    {
        // Splitting on single spaces with empty entries removed means runs of spaces do not
        // produce empty parts.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A name made only of spaces has no parts and gets "?".
        if (parts.Length == 0) return "?";
        // A single word yields up to two leading characters: "mo" becomes "MO", "x" becomes "X".
        if (parts.Length == 1) return parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant();
        // Several words use the first letter of the first and last word: "alpha beta gamma"
        // becomes "AG".
        return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
    }

    /// <summary>Maps an icon identifier (as stored in plugin manifests) to the GfIcon vocabulary.</summary>
    private static string MapPluginIcon(string icon) => icon switch
    {
        "Search"       => "search",
        "Code"         => "hash",
        "Storage"      => "doc",
        "Database"     => "doc",
        "TableChart"   => "doc",
        "Description"  => "doc",
        "BugReport"    => "bolt",
        "AccountTree"  => "graph",
        "Analytics"    => "diagnostics",
        "List"         => "list",
        "Settings"     => "settings",
        "Layers"       => "taxonomy",
        _              => "bolt",
    };

    /// <summary>
    /// The three mutually exclusive scopes that CurrentScopeKind derives from the URL, used for the
    /// scope button label and the active entry in the scope sheet.
    /// </summary>
    private enum ScopeKind
    {
        /// <summary>
        /// Chosen for any path that is neither under /admin nor inside a loaded plugin's
        /// /apps/{key} space.
        /// </summary>
        Workspace,
        /// <summary>
        /// Chosen when a loaded plugin's key matches the path, so an /apps/ URL for an unknown key
        /// counts as Workspace.
        /// </summary>
        App,
        /// <summary>
        /// Chosen for any path starting with /admin, checked before the plugin match.
        /// </summary>
        Admin,
    }
}
