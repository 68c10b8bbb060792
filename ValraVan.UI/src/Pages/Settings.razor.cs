/*
 * An admin-only settings page with four tabs: Account, Preferences, Security and About. Its UI is
 * built by hand in a render tree instead of markup. On initialization it reads the signed-in
 * identity, the server connection and the roles, then loads the user's stored preferences and the
 * workspace's default language. Toggles and focus settings change only the in-memory preferences
 * until Save writes them all at once. The language select, by contrast, saves as soon as it
 * changes. Every helper opens its own region, so the helpers can restart their sequence numbers at
 * zero and still be called from any place.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Globalization;
using System.Security.Claims;

namespace ValraVan.UI.Components.Pages;

[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// The page runs only when the principal passes both attributes: it must be authenticated and
    /// hold "admin" or "ValraVan-admin".
    /// </summary>
    [Inject] IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Used only to read the raw claims principal for the role list; the identity fields come from
    /// Identity instead.
    /// </summary>
    [Inject] AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    // Where this instance stands server-side: which account it belongs to
    // there.
    [Inject] IUiServerJoinService Join { get; set; } = null!;
    /// <summary>
    /// Supplies the user ID, display name, email and tenant that LoadUserClaimsAsync copies into
    /// fields. No other member reads it directly.
    /// </summary>
    [Inject] IIdentityContext Identity { get; set; } = null!;
    /// <summary>
    /// Reads and writes the organization-wide default language. A null value means the platform
    /// default.
    /// </summary>
    [Inject] ILanguageContext LanguageContext { get; set; } = null!;
    /// <summary>
    /// Loads and saves preferences keyed by _userId, so LoadUserClaimsAsync must run before
    /// GetAsync.
    /// </summary>
    [Inject] IUiSettingsService SettingsService { get; set; } = null!;

    /// <summary>
    /// The first element of each pair is stored in preferences, and the second is the text shown in
    /// the select.
    /// </summary>
    static readonly (string Value, string Label)[] FocusModes =
    [
        ("explore", "Explore"),
        ("collaborate", "Collaborate"),
        ("analyze", "Analyze"),
    ];

    /// <summary>
    /// Edited in place by the toggles and binders, and sent whole to SaveAsync when the user clicks
    /// Save.
    /// </summary>
    UiUserPreferences _preferences = new();
    /// <summary>
    /// Filled by the reference capture in BuildRenderTree so the Retry button can call Recover on
    /// this boundary.
    /// </summary>
    ErrorBoundary? _errorBoundary;
    /// <summary>
    /// These defaults stay in place when the identity is not authenticated, because
    /// LoadUserClaimsAsync returns before it overwrites them.
    /// </summary>
    string  _userId     = "anonymous";
    string? _userEmail;
    string  _userName   = "anonymous";
    string  _tenantId   = "unknown";
    /// <summary>
    /// Null when the instance has not joined a server or when the lookup threw. This choice decides
    /// which Account layout renders.
    /// </summary>
    UiServerConnection? _connection;
    List<string> _userRoles = [];
    /// <summary>
    /// Stays true until OnInitializedAsync finishes loading preferences; meanwhile the body shows
    /// only a thin skeleton bar.
    /// </summary>
    bool    _loading    = true;
    bool    _saving     = false;
    bool    _saveSuccess = false;
    string? _saveMessage;
    /// <summary>
    /// Holds the selected tab key. Any value other than the first three renders the About card.
    /// </summary>
    string  _tab        = "account";
    string? _tenantLang;     // server-side workspace default (null = platform)
    /// <summary>
    /// Disables the language select while a save is in flight, so no second change can start before
    /// the first one ends.
    /// </summary>
    bool    _tenantLangSaving;
    string? _tenantLangStatus;

    /// <summary>
    /// Only the button whose key equals _tab gets the "active" class.
    /// </summary>
    string TabCls(string tab) => _tab == tab ? "tab active" : "tab";

    /// <summary>
    /// True only when an email is present, because OTP codes go to that address.
    /// </summary>
    bool _otpReady;
    string? _otpEmailHint;

    /// <summary>
    /// The page title and an ErrorBoundary are the root frames. An exception thrown while rendering
    /// the body swaps in RenderError instead of tearing down the whole page.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Settings")));
        builder.CloseComponent();

        builder.OpenComponent<ErrorBoundary>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(5, "ErrorContent", (RenderFragment<Exception>)(ex => RenderError));
        // Stores the boundary instance at render time; without it, Retry would have nothing to
        // call Recover on.
        builder.AddComponentReferenceCapture(6, c => _errorBoundary = (ErrorBoundary)c);
        builder.CloseComponent();
    }

    void RenderBody(RenderTreeBuilder b)
    {
        b.OpenComponent<PageBar>(0);
        b.AddComponentParameter(1, "Title", "Settings");
        b.AddComponentParameter(2, "Crumb", "Administration");
        b.CloseComponent();

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "page-body");
        // While loading, nothing else renders, so the tabs cannot show half-filled fields.
        if (_loading)
        {
            b.AddMarkupContent(5, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else
        {
            // The banner sits above the tabs, so it stays visible on every tab until the next save
            // resets it.
            if (_saveMessage != null)
            {
                // The lambda captures a local that the null check has narrowed, rather than the
                // nullable field.
                string message = _saveMessage;
                IconBanner(b, 6, "banner " + (_saveSuccess ? "success" : "danger"),
                    _saveSuccess ? "check" : "alert",
                    c => c.AddContent(0, message),
                    "margin-bottom:16px");
            }

            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "tabs");
            b.AddAttribute(9, "style", "margin-bottom:20px");
            TabButton(b, 10, "account", "user", "Account");
            TabButton(b, 11, "preferences", "settings", "Preferences");
            TabButton(b, 12, "security", "shield", "Security");
            TabButton(b, 13, "about", "doc", "About");
            b.CloseElement();

            // Each tab body sits in its own region, so its internal sequence numbers do not
            // collide with this method's.
            if (_tab == "account")
            {
                b.OpenRegion(14);
                RenderAccount(b);
                b.CloseRegion();
            }
            else if (_tab == "preferences")
            {
                b.OpenRegion(15);
                RenderPreferences(b);
                b.CloseRegion();
            }
            else if (_tab == "security")
            {
                b.OpenRegion(16);
                RenderSecurity(b);
                b.CloseRegion();
            }
            else
            {
                b.AddMarkupContent(17,
                    "<div class=\"card\" style=\"padding:20px;max-width:760px\">" +
                    "<div class=\"row\" style=\"gap:12px;margin-bottom:6px\">" +
                    "<div class=\"sb-logo\" style=\"width:32px;height:32px;font-size:14px;border-radius:7px\">G/</div>" +
                    "<div><div style=\"font-size:20px;font-weight:600;letter-spacing:-0.01em\">ValraVan</div>" +
                    "<div style=\"font-size:12px;color:var(--text-2)\">Enterprise Knowledge Management Platform</div></div></div>" +
                    "<hr class=\"hr\">" +
                    "<div class=\"form-row\"><span class=\"label\">Version</span><span class=\"mono\">1.0.0</span></div>" +
                    "<div class=\"form-row\" style=\"border-bottom:0\"><span class=\"label\">Framework</span><span class=\"mono\">.NET 10 / Blazor Server</span></div>" +
                    "<hr class=\"hr\">" +
                    "<div class=\"muted\" style=\"font-size:11.5px\">© 2026 ValraVan. All rights reserved.</div></div>");
            }
        }
        b.CloseElement();
    }

    /// <summary>
    /// With a server connection, server-held values take precedence and the local identity only
    /// fills gaps. For example, a null AccountName shows _userName instead.
    /// </summary>
    void RenderAccount(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "max-width:760px");

        // The lambda captures this non-null local instead of rereading the field.
        UiServerConnection? connection = _connection;
        if (connection != null)
        {
            IconBanner(b, 2, "banner mb-16", "shield", c =>
            {
                c.AddContent(0, "This instance belongs to the account below on ");
                c.OpenElement(1, "strong");
                c.AddContent(2, connection.ServerName);
                c.CloseElement();
                c.AddContent(3, ". Name and email are the server's, refreshed hourly — change them there.");
            });

            b.AddMarkupContent(3, "<div class=\"uppercase-label mb-6\">Account</div>");
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "card mb-16");
            b.AddAttribute(6, "style", "padding:4px 16px");
            InfoRow(b, 7, "Name", connection.AccountName ?? _userName);
            InfoRow(b, 8, "Email", connection.AccountEmail ?? _userEmail ?? "Not set");
            // breakAll lets long unbroken IDs wrap inside the card instead of overflowing it.
            InfoRow(b, 9, "Account ID", connection.AccountId ?? "—", breakAll: true);
            InfoRow(b, 10, "This instance", connection.Fingerprint, last: true, breakAll: true);
            b.CloseElement();

            b.AddMarkupContent(11, "<div class=\"uppercase-label mb-6\">This machine</div>");
            b.AddMarkupContent(12,
                "<div class=\"muted mb-8\" style=\"font-size:11px;line-height:1.5\">" +
                "Your user ID is the account ID above — the same on this machine and " +
                "on the server, so anything attributed to you resolves to one person " +
                "wherever it is read. The workspace ID is local and stays local: it " +
                "partitions every row here, and tying that to an account the server " +
                "can merge or transfer would make row keys somebody else's to change." +
                "</div>");
        }
        else
        {
            IconBanner(b, 13, "banner mb-16", "shield", c => c.AddMarkupContent(0,
                "This instance has not joined a server, so these are the only " +
                "identities it has. Connect one under <em>Connections</em> to bind " +
                "it to an account."));
        }

        // The local identity card renders in both branches, below the server section when that
        // section exists.
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "card");
        b.AddAttribute(16, "style", "padding:4px 16px");
        InfoRow(b, 17, "Username", _userName);
        InfoRow(b, 18, "User ID", _userId);
        InfoRow(b, 19, "Email", _userEmail ?? "Not set");
        InfoRow(b, 20, "Workspace ID", _tenantId);

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "form-row");
        b.AddAttribute(23, "style", "border-bottom:0");
        b.AddMarkupContent(24, "<span class=\"label\">Roles</span>");
        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "row");
        b.AddAttribute(27, "style", "flex-wrap:wrap;gap:4px");
        // The empty-state chip and the loop cannot both render, because the loop adds nothing when
        // the list is empty.
        if (_userRoles.Count == 0)
            b.AddMarkupContent(28, "<span class=\"muted fs-12\">No roles</span>");
        foreach (string role in _userRoles)
        {
            b.OpenElement(29, "span");
            b.AddAttribute(30, "class", "chip accent");
            b.AddContent(31, role);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    void RenderPreferences(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "max-width:760px");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "card");
        b.AddAttribute(4, "style", "padding:4px 16px;margin-bottom:16px");
        // Each toggle flips the in-memory preference only. Nothing persists until Save preferences
        // is clicked.
        ToggleRow(b, 5, "Enable notifications", _preferences.Notifications,
            () => _preferences.Notifications = !_preferences.Notifications,
            "browser + email for inbox events and approval requests", last: false);
        ToggleRow(b, 6, "Auto-save focus sessions", _preferences.AutoSaveFocusSessions,
            () => _preferences.AutoSaveFocusSessions = !_preferences.AutoSaveFocusSessions,
            "persist findings as you go", last: true);
        b.CloseElement();

        b.AddMarkupContent(7, "<div style=\"font-size:13px;font-weight:600;margin-bottom:10px\">Workspace language</div>");
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "card");
        b.AddAttribute(10, "style", "padding:4px 16px;margin-bottom:16px");
        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "form-row");
        b.AddAttribute(13, "style", "border-bottom:0");
        b.AddMarkupContent(14, "<span class=\"label\">Default for this organization</span>");
        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "row");
        b.AddAttribute(17, "style", "gap:8px;flex-wrap:wrap");
        b.OpenElement(18, "select");
        b.AddAttribute(19, "class", "input select");
        b.AddAttribute(20, "style", "max-width:220px");
        // While a save is running, the select is disabled.
        b.AddAttribute(21, "disabled", _tenantLangSaving);
        // A null default maps to the empty option value, which is the "Platform default" entry.
        b.AddAttribute(22, "value", _tenantLang ?? "");
        // Unlike the other preference controls, this select saves immediately through
        // OnTenantLangChangedAsync rather than waiting for the Save button.
        b.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => OnTenantLangChangedAsync(e.Value?.ToString() ?? "")));
        // Marks value as the attribute that the onchange handler updates, which keeps the
        // renderer's view of the select in step with the browser.
        b.SetUpdatesAttributeName("value");
        b.OpenElement(24, "option");
        // The option has an attribute with no value, so its value is empty, and
        // OnTenantLangChangedAsync turns that into null.
        b.AddAttribute(25, "value");
        b.AddContent(26, "Platform default (English)");
        b.CloseElement();
        // Every option in the loop reuses the same sequence numbers; the renderer tells the items
        // apart by their order.
        foreach (KnownLanguage lang in KnownLanguages.All)
        {
            b.OpenElement(27, "option");
            b.AddAttribute(28, "value", lang.Tag);
            b.AddContent(29, lang.EndonymName);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(30, "span");
        b.AddAttribute(31, "class", "muted fs-11");
        b.AddContent(32, _tenantLangStatus);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(33, "<div style=\"font-size:13px;font-weight:600;margin-bottom:10px\">Default focus settings</div>");
        b.OpenElement(34, "div");
        b.AddAttribute(35, "class", "card");
        b.AddAttribute(36, "style", "padding:4px 16px");

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "form-row");
        b.AddMarkupContent(39, "<span class=\"label\">Default focus mode</span>");
        b.OpenElement(40, "select");
        b.AddAttribute(41, "class", "input select");
        b.AddAttribute(42, "style", "max-width:220px");
        b.AddAttribute(43, "value", BindConverter.FormatValue(_preferences.DefaultFocusMode));
        // The binder converts the posted string and assigns it straight into preferences. The last
        // argument is the current value.
        b.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this,
            (string v) => _preferences.DefaultFocusMode = v, _preferences.DefaultFocusMode));
        b.SetUpdatesAttributeName("value");
        foreach (var (value, label) in FocusModes)
        {
            b.OpenElement(45, "option");
            b.AddAttribute(46, "value", value);
            b.AddContent(47, label);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "form-row");
        b.AddAttribute(50, "style", "border-bottom:0");
        b.AddMarkupContent(51, "<span class=\"label\">Max items per focus</span>");
        b.OpenElement(52, "input");
        b.AddAttribute(53, "class", "input w-120");
        b.AddAttribute(54, "type", "number");
        // min and max are plain HTML attributes that guide the browser's number control.
        b.AddAttribute(55, "min", "10");
        b.AddAttribute(56, "max", "1000");
        // Formatting and parsing use the invariant culture, so the number's text form does not
        // depend on the server's locale.
        b.AddAttribute(57, "value", BindConverter.FormatValue(_preferences.MaxFocusItems, CultureInfo.InvariantCulture));
        b.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this,
            (int v) => _preferences.MaxFocusItems = v, _preferences.MaxFocusItems, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.OpenElement(59, "button");
        b.AddAttribute(60, "class", "btn accent");
        b.AddAttribute(61, "style", "margin-top:16px");
        // Create with this as the receiver makes the component re-render around the async handler,
        // which is how the "Saving…" label and disabled state show up.
        b.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
        b.AddAttribute(63, "disabled", _saving);
        Icon(b, 64, "check", 13);
        b.AddContent(65, " " + (_saving ? "Saving…" : "Save preferences"));
        b.CloseElement();

        b.CloseElement();
    }

    void RenderSecurity(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "max-width:760px");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "card");
        b.AddAttribute(4, "style", "padding:12px 16px;margin-bottom:16px");
        b.AddMarkupContent(5, "<div class=\"uppercase-label mb-8\">Authentication</div>");
        b.AddMarkupContent(6, "<div class=\"form-row\"><span class=\"label\">Provider</span><span>Keycloak OIDC</span></div>");
        InfoRow(b, 7, "Username", _userName);
        InfoRow(b, 8, "Email", _userEmail ?? "Not configured");
        InfoRow(b, 9, "Workspace ID", _tenantId, last: true);
        b.CloseElement();

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "card");
        b.AddAttribute(12, "style", "padding:12px 16px;margin-bottom:16px");
        b.AddMarkupContent(13, "<div class=\"uppercase-label mb-8\">OTP verification</div>");
        // _otpReady and _otpEmailHint are set together in LoadUserClaimsAsync, so the hint here is
        // the masked form of the current email.
        if (_otpReady)
        {
            string? hint = _otpEmailHint;
            IconBanner(b, 14, "banner success mb-10", "check", c =>
            {
                c.AddContent(0, "OTP is configured. Verification codes will be sent to ");
                c.OpenElement(1, "strong");
                c.AddContent(2, hint);
                c.CloseElement();
                c.AddContent(3, ".");
            });
            b.AddMarkupContent(15,
                "<div style=\"font-size:12px;color:var(--text-2);line-height:1.55\">" +
                "Some operations require OTP verification before they can proceed. When triggered, " +
                "a 6-digit code will be sent to your email." +
                "</div>");
        }
        else
        {
            // With no email, this branch explains why OTP-gated operations cannot proceed.
            IconBanner(b, 16, "banner danger mb-10", "alert",
                c => c.AddContent(0, "OTP is not configured. Your identity token does not include an email claim."));
            b.AddMarkupContent(17,
                "<div style=\"font-size:12px;color:var(--text-2);line-height:1.55\">" +
                "Operations requiring OTP verification will be blocked until your identity provider " +
                "includes an <code>email</code> claim in your token. Contact your administrator to " +
                "configure this in Keycloak." +
                "</div>");
        }
        b.CloseElement();

        IconBanner(b, 18, "banner", "bolt",
            c => c.AddContent(0, "Password changes, 2FA setup, and session management are handled through your Keycloak identity provider."));

        b.CloseElement();
    }

    /// <summary>
    /// The exception passed to ErrorContent is ignored, so the user sees only a generic message
    /// with a Retry button.
    /// </summary>
    void RenderError(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "card");
        b.AddAttribute(2, "style", "padding:14px;margin:16px;color:var(--danger-text)");
        b.AddContent(3, "An error occurred loading this page. ");
        b.OpenElement(4, "button");
        b.AddAttribute(5, "class", "btn btn-sm");
        // Recover clears the boundary's error state so that it tries to render the body again. The
        // null check covers a click before the capture has run.
        b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
        b.AddContent(7, "Retry");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// A click only sets _tab. The re-render that follows from the component receiver picks the
    /// matching region in RenderBody.
    /// </summary>
    void TabButton(RenderTreeBuilder b, int seq, string tab, string icon, string label)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "class", TabCls(tab));
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        Icon(b, 3, icon, 12);
        b.AddContent(4, " " + label);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The toggle action is whatever the caller passes in, and this method only wires it to the
    /// click. The on flag picks the CSS state.
    /// </summary>
    void ToggleRow(RenderTreeBuilder b, int seq, string label, bool on, Action toggle, string hint, bool last)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row");
        // The last row drops its bottom border so the card does not end with a dividing line.
        if (last) b.AddAttribute(2, "style", "border-bottom:0");
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "label");
        b.AddContent(5, label);
        b.CloseElement();
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "row");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "class", "toggle " + (on ? "on" : ""));
        b.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        b.CloseElement();
        b.OpenElement(11, "span");
        b.AddAttribute(12, "class", "muted fs-11");
        b.AddContent(13, hint);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// It is static because it reads no component state, only its arguments. last and breakAll only
    /// change styling.
    /// </summary>
    static void InfoRow(RenderTreeBuilder b, int seq, string label, string? value, bool last = false, bool breakAll = false)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row");
        if (last) b.AddAttribute(2, "style", "border-bottom:0");
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "label");
        b.AddContent(5, label);
        b.CloseElement();
        b.OpenElement(6, "span");
        b.AddAttribute(7, "class", "mono");
        if (breakAll) b.AddAttribute(8, "style", "word-break:break-all");
        b.AddContent(9, value);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The content fragment renders inside the banner's own region, so callers can number its
    /// frames starting from zero.
    /// </summary>
    static void IconBanner(RenderTreeBuilder b, int seq, string cls, string icon, RenderFragment content, string? style = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", cls);
        // The style attribute is added only when the caller provides one.
        if (style != null) b.AddAttribute(2, "style", style);
        b.OpenElement(3, "span");
        b.AddAttribute(4, "class", "icon");
        Icon(b, 5, icon, 13);
        b.CloseElement();
        b.OpenElement(6, "div");
        b.AddContent(7, content);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Each icon gets its own region so that several icons can be placed at different sequences
    /// within one parent.
    /// </summary>
    static void Icon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenRegion(seq);
        b.OpenComponent<GfIcon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.AddComponentParameter(2, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Claims load first because _userId, the key for preferences, is set there.
        await LoadUserClaimsAsync();
        // Any failure falls back to default preferences, and _loading is cleared in every case so
        // the page never stays on the skeleton.
        try { _preferences = await SettingsService.GetAsync(_userId); }
        catch { _preferences = new UiUserPreferences(); }
        finally { _loading = false; }
        // A failure here leaves _tenantLang null (so the select shows the platform default) and
        // shows a status note instead of throwing.
        try { _tenantLang = await LanguageContext.GetTenantDefaultAsync(); }
        catch { _tenantLangStatus = "could not load the current default"; }
    }

    async Task OnTenantLangChangedAsync(string tag)
    {
        // The status is cleared before the call, so a stale "saved" or error does not linger while
        // the new save is running.
        _tenantLangSaving = true;
        _tenantLangStatus = null;
        try
        {
            // An empty tag from the first option is sent as null, which resets the default to the
            // platform's.
            await LanguageContext.SetTenantDefaultAsync(string.IsNullOrEmpty(tag) ? null : tag);
            // The field changes only after the server call succeeds, so a failed save keeps the
            // previous value in state.
            _tenantLang       = string.IsNullOrEmpty(tag) ? null : tag;
            _tenantLangStatus = "saved";
        }
        catch (Exception ex) { _tenantLangStatus = "not saved: " + ex.Message; }
        finally { _tenantLangSaving = false; }
    }

    async Task LoadUserClaimsAsync()
    {
        // An unauthenticated identity keeps the field defaults and leaves _otpReady false.
        if (Identity.IsAuthenticated == false) return;

        _userId   = Identity.UserId    ?? "anonymous";
        // Without a display name, the user ID serves as the name.
        _userName = Identity.DisplayName ?? _userId;
        _userEmail = Identity.Email;
        // A missing tenant becomes an empty string here, unlike the "unknown" default used when
        // authentication fails.
        _tenantId  = Identity.TenantId  ?? "";

        // A failed lookup is treated the same as not having joined a server.
        try { _connection = await Join.GetConnectionAsync(); }
        catch { _connection = null; }

        // Roles come off the raw principal, under both claim spellings,
        // compared case-insensitively.
        try
        {
            var authState = await AuthStateProvider.GetAuthenticationStateAsync();
            var user      = authState.User;
            if (user?.Identity?.IsAuthenticated == true)
            {
                // The case-insensitive set merges duplicates, such as "Admin" and "admin", that
                // come from the two claim types. The first spelling added is the one kept.
                HashSet<string> roles = new(StringComparer.OrdinalIgnoreCase);
                foreach (Claim rc in user.FindAll(ClaimTypes.Role))
                    roles.Add(rc.Value);
                foreach (Claim rc in user.FindAll("role"))
                    roles.Add(rc.Value);

                // Noise from the realm's own composite roles and default
                // scopes.
                roles.Remove("default-roles-acme-corp");
                roles.Remove("uma_authorization");
                roles.Remove("offline_access");

                // The roles are sorted so the chips show in a stable order between loads.
                _userRoles = roles.OrderBy(r => r).ToList();
            }
        }
        catch { }

        // A whitespace-only email counts as missing.
        _otpReady = !string.IsNullOrWhiteSpace(_userEmail);
        if (_otpReady && _userEmail != null)
        {
            int at = _userEmail.IndexOf('@');
            _otpEmailHint = at <= 1 ? "***@***" : $"{_userEmail[0]}***@{_userEmail[(at + 1)..]}";
        }
    }

    /// <summary>
    /// Sends the whole preferences object under _userId, then sets the banner fields that
    /// RenderBody shows above the tabs.
    /// </summary>
    async Task SaveSettings()
    {
        _saving      = true;
        // Clearing the message first hides the previous result while this save is in flight.
        _saveMessage = null;
        try
        {
            await SettingsService.SaveAsync(_userId, _preferences);
            _saveSuccess = true;
            _saveMessage = "Settings saved successfully.";
        }
        catch (Exception ex)
        {
            _saveSuccess = false;
            _saveMessage = $"Failed to save settings: {ex.Message}";
        }
        finally { _saving = false; }
    }
}
