/*
 * Renders the admin page for one plugin, chosen by the Key route value. Admins can edit its
 * credentials, webhook secret, system settings and per-operation consent. OnInitializedAsync works
 * out the admin flag and fetches the plugin detail through the plugin detail service. It copies
 * the detail's editable dictionaries into local fields and loads the webhook registration.
 * BuildRenderTree wraps RenderBody in an ErrorBoundary, and RenderBody picks a loading, not-found
 * or tabbed view, with each tab built by its own Render method from the loaded detail plus the
 * local fields. Event handlers call the service and then set busy, success and error fields, which
 * the next render turns into disabled buttons and banners.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Kit;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Plugin detail page at /admin/plugins/{key}.
/// Allows admins to view and edit plugin configuration.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/plugins/{Key}")]
public class PluginDetail : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    /// <summary>
    /// Set by the reference capture in BuildRenderTree so that the Retry button in the error
    /// content can call Recover on the boundary wrapping the page body. It stays null until the
    /// first render completes.
    /// </summary>
    ErrorBoundary? _errorBoundary;
    [Inject] private ValraVan.UI.Abstractions.IIdentityContext Identity { get; set; } = null!;
    [Inject] private ValraVan.UI.Abstractions.IAppConfiguration AppConfig { get; set; } = null!;
    [Inject] private ValraVan.UI.Abstractions.Services.IUiPluginDetailService PluginDetailService { get; set; } = null!;
    /// <summary>
    /// Route value from /admin/plugins/{Key}. It is passed unchanged to every service call and
    /// shown in the page title and header, and it stays an empty string until the router sets it.
    /// </summary>
    [Parameter] public string Key { get; set; } = "";

    /// <summary>
    /// Stays true until OnInitializedAsync finishes, whether the load succeeds or fails. While it
    /// is true, RenderBody shows only the thin loading bar.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private bool _saveSuccess;
    /// <summary>
    /// Shared error text, set by a failed load, a failed config save and failed consent or
    /// expiration saves. It is rendered in the System settings section of the settings tab.
    /// </summary>
    private string? _saveError;
    private ValraVan.UI.Abstractions.Models.UiPluginDetail? _detail;
    /// <summary>
    /// Editable copy of the config values, keyed by config key. The input handlers write here, and
    /// SaveConfig sends the whole dictionary at once.
    /// </summary>
    private Dictionary<string, string?> _configValues = new();
    /// <summary>
    /// Consent level per operation name. A missing entry reads as Ask through
    /// GetOperationConsentLevel.
    /// </summary>
    private Dictionary<string, ValraVan.UI.Abstractions.Models.UiConsentLevel> _operationConsent = new();
    private Dictionary<string, DateTime?> _operationExpiration = new();
    /// <summary>
    /// Editable credential values keyed by field key. SaveCredentials sends the whole dictionary,
    /// including keys set to empty strings.
    /// </summary>
    private Dictionary<string, string?> _credentialValues = new();
    /// <summary>
    /// Scope sent with SaveConfig. It starts as "user" and changes only through the scope select,
    /// which offers tenant and system only to admins.
    /// </summary>
    private string _configScope = "user";
    private bool _savingCreds;
    private bool _credsSaveSuccess;
    private string? _credsSaveError;
    private bool _testingCreds;
    private ValraVan.UI.Abstractions.Services.UiPluginCredentialTestResult? _credsTestResult;
    /// <summary>
    /// Name of the selected tab. RenderBody compares it with settings, operations and redaction,
    /// and renders the taxonomy tab for any other value.
    /// </summary>
    private string _tab = "settings";
    private bool _generatingWebhook;
    /// <summary>
    /// The plugin's current webhook registration as loaded by LoadWebhooks. It is null when there
    /// is none or when loading failed.
    /// </summary>
    private ValraVan.UI.Abstractions.Services.UiWebhookRegistrationView? _webhookView;
    /// <summary>
    /// Outcome of the last generate or rotate click. Only this field holds the returned secret, so
    /// the secret disappears when the field is cleared or the page is left.
    /// </summary>
    private ValraVan.UI.Abstractions.Services.UiWebhookGenerateResult? _webhookGenResult;
    /// <summary>
    /// Controls only whether the tenant and system options appear in the config scope select.
    /// </summary>
    private bool _isAdmin;

    protected override async Task OnInitializedAsync()
    {
        // The injected identity is checked first, and the authentication state is queried only
        // when neither role is found there.
        _isAdmin = Identity.IsInRole("admin") || Identity.IsInRole("ValraVan-admin");
        if (!_isAdmin)
        {
            try
            {
                // This is the fallback to the claims principal. The expression groups as (user !=
                // null && admin) || (user != null && ValraVan-admin), so a null user leaves the
                // flag false, and any exception from the provider is swallowed with the same
                // result.
                var state = await AuthStateProvider.GetAuthenticationStateAsync();
                var user = state.User;
                _isAdmin = user != null && user.IsInRole("admin")
                           || (user != null && user.IsInRole("ValraVan-admin"));
            }
            catch { }
        }
        try
        {
            // A null result means the plugin was not found. RenderBody then shows the empty state
            // instead of the tabs.
            _detail = await PluginDetailService.GetDetailAsync(Key);

            if (_detail != null)
            {
                // Each dictionary is copied with its copy constructor, so page edits change only
                // these fields and not the loaded detail. When the detail is null, the fields stay
                // empty.
                _configValues = new(_detail.ConfigValues);
                _operationConsent = new(_detail.OperationConsent);
                _operationExpiration = new(_detail.OperationExpiration);
                _credentialValues = new(_detail.CredentialValues);
            }

            // Runs even when the detail is null. LoadWebhooks catches its own exceptions, so the
            // catch below only sees failures from GetDetailAsync.
            await LoadWebhooks();
        }
        catch (Exception ex)
        {
            // A load failure leaves _detail null, so the body renders the not-found state, and the
            // message goes into the shared error field.
            _saveError = $"Failed to load plugin details: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so that the loading bar always gives way to content or to the
            // empty state.
            _loading = false;
        }
    }

    /// <summary>
    /// Returns null both for a missing key and for a key stored with a null value. Callers then
    /// fall back to the entry default.
    /// </summary>
    private string? GetConfigValue(string key) =>
        _configValues.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Case-insensitive parse in which null, empty or unrecognised text reads as false. For
    /// example, "True" gives true and "yes" gives false.
    /// </summary>
    private static bool ParseBool(string? value) =>
        bool.TryParse(value, out bool b) && b;

    /// <summary>
    /// Adds the key or overwrites it in the local dictionary only. Nothing reaches the server until
    /// SaveConfig runs.
    /// </summary>
    private void SetConfigValue(string key, string value) =>
        _configValues[key] = value;

    /// <summary>
    /// Sends the selected scope and the full config dictionary in one request. The service returns
    /// null on success or an error message, and a thrown exception becomes a "Failed to save"
    /// message instead.
    /// </summary>
    private async Task SaveConfig()
    {
        // Resets the previous outcome first, so an old success or error banner does not linger
        // while the new save is running.
        _saving = true;
        _saveSuccess = false;
        _saveError = null;

        try
        {
            var req = new ValraVan.UI.Abstractions.Models.UiSaveConfigRequest(Key, _configScope, _configValues);

            var error = await PluginDetailService.SaveConfigAsync(req);

            if (error != null)
            {
                // A returned error leaves _saveSuccess false. The finally block still clears the
                // saving flag after this early return.
                _saveError = error;
                return;
            }

            _saveSuccess = true;
        }
        catch (Exception ex)
        {
            _saveError = $"Failed to save: {ex.Message}";
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Supplies each credential input's value, and null renders an empty box.
    /// </summary>
    private string? GetCredentialValue(string key) =>
        _credentialValues.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Stores whatever the input sent, including an empty string when the field is cleared.
    /// </summary>
    private void SetCredentialValue(string key, string value) =>
        _credentialValues[key] = value;

    /// <summary>Loads webhook registrations for this plugin instance (0 or 1).</summary>
    private async Task LoadWebhooks()
    {
        // Any failure counts as having no registration, so the page keeps rendering. The settings
        // tab then shows the no-webhook text and the Generate label.
        try
        {
            var list = await PluginDetailService.GetWebhooksAsync(Key);
            // Only the first registration in the list is kept, and an empty list yields null.
            _webhookView = list.Count > 0 ? list[0] : null;
        }
        catch
        {
            _webhookView = null;
        }
    }

    private async Task GenerateWebhook()
    {
        // Clearing the old result hides the secret or error from an earlier click while the new
        // request is in flight.
        _generatingWebhook = true;
        _webhookGenResult = null;
        try
        {
            _webhookGenResult = await PluginDetailService.GenerateWebhookAsync(Key);
            // On success the registration is reloaded, so the card shows the new details and the
            // button label switches from Generate to Rotate.
            if (_webhookGenResult.Success)
                await LoadWebhooks();
        }
        catch (Exception ex)
        {
            // A thrown exception is turned into an unsuccessful result carrying the exception
            // message. The settings tab therefore takes the same danger-banner path for service
            // errors and for exceptions.
            _webhookGenResult = new ValraVan.UI.Abstractions.Services.UiWebhookGenerateResult(
                false, ex.Message, null, null, null, false);
        }
        finally
        {
            _generatingWebhook = false;
        }
    }

    private async Task TestCredentials()
    {
        _testingCreds = true;
        // Clearing the old result keeps a stale banner from showing next to the Testing label.
        _credsTestResult = null;
        try
        {
            // Only the plugin key is sent. The values currently typed into the inputs are not part
            // of this call, so unsaved edits are not tested.
            var result = await PluginDetailService.TestCredentialsAsync(Key);
            _credsTestResult = result;
        }
        catch (Exception ex)
        {
            // An exception becomes an unsuccessful result whose text starts with "Failed: ", which
            // renders as a warn banner.
            _credsTestResult = new ValraVan.UI.Abstractions.Services.UiPluginCredentialTestResult(
                false, "Failed: " + ex.Message, true);
        }
        finally
        {
            _testingCreds = false;
        }
    }

    private async Task SaveCredentials()
    {
        _savingCreds = true;
        _credsSaveSuccess = false;
        _credsSaveError = null;
        // Also clears any connection test result, so a test banner from before this save is hidden
        // once the save starts.
        _credsTestResult = null;

        try
        {
            var req = new ValraVan.UI.Abstractions.Models.UiSaveCredentialsRequest(Key, _credentialValues);
            var error = await PluginDetailService.SaveCredentialsAsync(req);
            // Same contract as SaveConfig: null means success, and any text is shown as the
            // credentials error banner.
            if (error != null) { _credsSaveError = error; return; }
            _credsSaveSuccess = true;
        }
        catch (Exception ex)
        {
            _credsSaveError = "Failed to save: " + ex.Message;
        }
        finally
        {
            _savingCreds = false;
        }
    }

    /// <summary>
    /// Operations with no stored level read as Ask. The consent select therefore shows Ask for them
    /// until the user picks another level.
    /// </summary>
    private ValraVan.UI.Abstractions.Models.UiConsentLevel GetOperationConsentLevel(string operationString) =>
        _operationConsent.TryGetValue(operationString, out var v) ? v : ValraVan.UI.Abstractions.Models.UiConsentLevel.Ask;

    /// <summary>
    /// Returns null for operations without a stored date, which leaves the date input empty.
    /// </summary>
    private DateTime? GetOperationExpiration(string operationString) =>
        _operationExpiration.TryGetValue(operationString, out var v) ? v : null;

    private async Task SetOperationConsent(string operationString, ValraVan.UI.Abstractions.Models.UiConsentLevel level)
    {
        // Reads the operation's current expiration, or null when none is stored, and sends it with
        // the new level. Changing the level therefore keeps the date that is already set.
        _operationExpiration.TryGetValue(operationString, out var currentExpiration);
        var req = new ValraVan.UI.Abstractions.Models.UiSetOperationConsentRequest(Key, operationString, level, currentExpiration);
        try
        {
            var error = await PluginDetailService.SetOperationConsentAsync(req);
            // The local level is updated only when the service reports no error. After a rejected
            // change, the next render shows the previous level again.
            if (error != null) { _saveError = error; }
            else { _operationConsent[operationString] = level; }
        }
        catch (Exception ex)
        {
            _saveError = $"Failed to save: {ex.Message}";
        }
        // Re-renders after the awaited call so the new level or the error is shown.
        StateHasChanged();
    }

    private async Task SetOperationExpiration(string operationString, DateTime? expiration)
    {
        // The local date is recorded before the request is sent, independent of how the save turns
        // out.
        _operationExpiration[operationString] = expiration;
        // The same request type sets both the level and the expiration, so the current level is
        // sent along with the date; it falls back to Ask when none is stored.
        var level = GetOperationConsentLevel(operationString);
        var req = new ValraVan.UI.Abstractions.Models.UiSetOperationConsentRequest(Key, operationString, level, expiration);
        try
        {
            var error = await PluginDetailService.SetOperationConsentAsync(req);
            if (error != null) { _saveError = error; }
        }
        catch (Exception ex)
        {
            _saveError = $"Failed to save: {ex.Message}";
        }
        StateHasChanged();
    }

    private Task OnExpirationChanged(string operationString, string? raw)
    {
        // A date input sends yyyy-MM-dd text. A cleared input sends an empty string, which fails
        // to parse and becomes null, removing the expiration.
        DateTime? expiration = DateTime.TryParse(raw, out var dt) ? dt : null;
        return SetOperationExpiration(operationString, expiration);
    }

    /// <summary>
    /// Sequence numbers are fixed per call site so that Blazor's diff can match nodes across
    /// renders. This method uses 0–6 and 386–395, and the body helpers use 7–385.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the document title to "Plugin: " followed by the route key.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Plugin: ");
            title.AddContent(3, Key);
        }));
        builder.CloseComponent();

        // Exceptions thrown while rendering RenderBody are caught by this boundary and replaced by
        // the ErrorContent below.
        builder.OpenComponent<ErrorBoundary>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderBody);
        // The error view offers a Retry button. Recover tells the boundary to render its
        // ChildContent again, which runs RenderBody against the current field values.
        builder.AddAttribute(386, "ErrorContent", (RenderFragment<Exception>)(ex => content =>
        {
            content.OpenElement(387, "div");
            content.AddAttribute(388, "class", "card");
            content.AddAttribute(389, "style", "padding:14px;margin:16px;color:var(--danger-text)");
            content.AddMarkupContent(390, "An error occurred loading this page. ");
            content.OpenElement(391, "button");
            content.AddAttribute(392, "class", "btn btn-sm");
            content.AddAttribute(393, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _errorBoundary?.Recover(); }));
            content.AddContent(394, "Retry");
            content.CloseElement();
            content.CloseElement();
        }));
        // The boundary instance is stored only after render, which is why the Retry handler uses a
        // null-conditional call.
        builder.AddComponentReferenceCapture(395, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        // Top bar with the page title, a crumb and a back link to the plugin registry.
        builder.OpenComponent<PageBar>(7);
        builder.AddComponentParameter(8, "Title", "Plugin");
        builder.AddComponentParameter(9, "Crumb", "Plugins");
        builder.AddAttribute(10, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(11, "a");
            actions.AddAttribute(12, "class", "btn");
            actions.AddAttribute(13, "href", "/admin/plugins");
            // AddIcon takes sequences 14–16, so the link text continues at 17.
            AddIcon(actions, 14, "chevL", 13);
            actions.AddContent(17, " Registry");
            actions.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "page-body");
        // Three states: the loading bar while initialising, the empty state when no detail was
        // loaded, and otherwise the header, tab strip and selected tab.
        if (_loading)
        {
            builder.AddMarkupContent(21, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (_detail == null)
        {
            builder.OpenComponent<GfEmptyState>(22);
            builder.AddComponentParameter(23, "Icon", "plug");
            builder.AddComponentParameter(24, "Message", "Plugin '" + Key + "' not found.");
            builder.AddComponentParameter(25, "Hint", "It may have been unloaded — the registry lists every loaded plugin.");
            builder.CloseComponent();
        }
        else
        {
            // RenderHeader uses sequences 26–47, which is why the tab strip starts at 48.
            RenderHeader(builder, _detail);

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "tabs mb-16");
            // Each AddTabButton call uses its base number through base+6, so the bases step by 8
            // (50–56, 58–64, 66–72, 74–80). The settings tab then starts at 81.
            AddTabButton(builder, 50, "settings", "settings", " Settings");
            AddTabButton(builder, 58, "operations", "bolt", " Operations");
            AddTabButton(builder, 66, "redaction", "shield", " Redaction");
            AddTabButton(builder, 74, "taxonomy", "taxonomy", " Taxonomy");
            builder.CloseElement();

            if (_tab == "settings")
                RenderSettingsTab(builder, _detail);
            else if (_tab == "operations")
                RenderOperationsTab(builder, _detail);
            else if (_tab == "redaction")
                RenderRedactionTab(builder, _detail);
            else
                RenderTaxonomyTab(builder, _detail);
        }
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder, ValraVan.UI.Abstractions.Models.UiPluginDetail detail)
    {
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "style", "margin-bottom:14px");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "style", "font-size:var(--fs-xl);font-weight:600;letter-spacing:-0.01em");
        builder.AddContent(30, detail.Name);
        builder.CloseElement();
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "mono");
        builder.AddAttribute(34, "style", "font-size:11px;color:var(--text-3);margin-top:2px");
        builder.AddContent(35, "v");
        builder.AddContent(36, detail.Version);
        builder.AddMarkupContent(37, " · ");
        builder.AddContent(38, detail.Type);
        builder.AddMarkupContent(39, " · key: ");
        builder.AddContent(40, Key);
        builder.CloseElement();
        // The capability chips and their "Provides" label render only when the list is non-null
        // and non-empty.
        if (detail.Capabilities != null && detail.Capabilities.Count > 0)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "row");
            builder.AddAttribute(43, "style", "gap:6px;flex-wrap:wrap;margin-top:8px");
            builder.AddMarkupContent(44, "<span class=\"muted\" style=\"font-size:10px;text-transform:uppercase;letter-spacing:0.04em\">Provides</span>");
            foreach (var capability in detail.Capabilities)
            {
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "chip accent");
                builder.AddContent(47, capability);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void AddTabButton(RenderTreeBuilder builder, int sequence, string tab, string icon, string label)
    {
        builder.OpenElement(sequence, "button");
        // The button whose tab name matches _tab gets the active class.
        builder.AddAttribute(sequence + 1, "class", _tab == tab ? "tab active" : "tab");
        // The lambda captures this call's tab name. Because the EventCallback has this component
        // as its receiver, the click re-renders the page and the new tab is shown.
        builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _tab = tab; }));
        // The icon occupies sequence+3 to sequence+5, so the label sits at sequence+6.
        AddIcon(builder, sequence + 3, icon, 12);
        builder.AddContent(sequence + 6, label);
        builder.CloseElement();
    }

    private void RenderSettingsTab(RenderTreeBuilder builder, ValraVan.UI.Abstractions.Models.UiPluginDetail detail)
    {
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "style", "max-width:680px");

        // The credentials block appears only when the plugin declares credential fields. The
        // webhook section and the system settings (or their placeholder banner) render in every
        // case.
        if (detail.CredentialFields != null && detail.CredentialFields.Count > 0)
        {
            builder.AddMarkupContent(83, "<div style=\"font-size:13px;font-weight:600;margin-bottom:2px\">Your credentials</div>");
            builder.AddMarkupContent(84, "<div class=\"muted\" style=\"font-size:11.5px;margin-bottom:12px\">Per-user — stored securely in Vault. Other users configure their own.</div>");
            foreach (var field in detail.CredentialFields)
            {
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "mb-12");
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "uppercase-label mb-4");
                builder.AddContent(89, field.Label);
                builder.CloseElement();
                builder.OpenElement(91, "input");
                builder.AddAttribute(92, "class", "input");
                // Only password and email are passed through as input types, and every other field
                // type renders as a text box.
                builder.AddAttribute(93, "type", field.Type == "password" ? "password" : field.Type == "email" ? "email" : "text");
                // Shows the local value. The onchange handler writes back when the browser commits
                // the change, not on each keystroke.
                builder.AddAttribute(94, "value", GetCredentialValue(field.Key));
                // The placeholder says a password is already stored only when the detail reports
                // existing credentials and the field is a password.
                builder.AddAttribute(95, "placeholder", field.Type == "password" && detail.HasExistingCredentials ? "••••••••  (configured, leave empty to keep)" : "");
                // field is the foreach variable, so each handler captures its own field and writes
                // only to that field's key.
                builder.AddAttribute(96, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCredentialValue(field.Key, e.Value?.ToString() ?? string.Empty)));
                builder.CloseElement();
                if (!string.IsNullOrEmpty(field.Description))
                {
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "muted");
                    builder.AddAttribute(99, "style", "font-size:10.5px;margin-top:3px");
                    builder.AddContent(100, field.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "row");
            builder.AddAttribute(103, "style", "gap:8px;margin-bottom:12px");
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "btn accent");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCredentials));
            // Disabled while a save is running so the request cannot be sent twice from this
            // button.
            builder.AddAttribute(107, "disabled", _savingCreds);
            builder.AddContent(108, _savingCreds ? "Saving…" : "Save credentials");
            builder.CloseElement();
            builder.OpenElement(110, "button");
            builder.AddAttribute(111, "class", "btn");
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestCredentials));
            builder.AddAttribute(113, "disabled", _testingCreds);
            AddIcon(builder, 114, "bolt", 13);
            builder.AddContent(117, " ");
            builder.AddContent(118, _testingCreds ? "Testing…" : "Test connection");
            builder.CloseElement();
            builder.CloseElement();

            // Each banner has its own flag. A save-success banner and a later connection test
            // result can therefore show at the same time.
            if (_credsSaveSuccess)
            {
                builder.OpenElement(119, "div");
                builder.AddAttribute(120, "class", "banner success mb-12");
                // AddBannerIcon uses five sequences, here 121–125, so the text follows at 126.
                AddBannerIcon(builder, 121, "check");
                builder.AddMarkupContent(126, "<div>Credentials saved.</div>");
                builder.CloseElement();
            }
            if (_credsSaveError != null)
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "banner danger mb-12");
                AddBannerIcon(builder, 129, "alert");
                builder.OpenElement(134, "div");
                builder.AddContent(135, _credsSaveError);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_credsTestResult != null)
            {
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "banner " + (_credsTestResult.Success ? "success" : "warn"));
                builder.AddAttribute(138, "style", "margin-bottom:12px");
                AddBannerIcon(builder, 139, _credsTestResult.Success ? "check" : "alert");
                builder.OpenElement(145, "div");
                // Falls back to OK or Failed when the result carries no detail text.
                builder.AddContent(146, _credsTestResult.Detail ?? (_credsTestResult.Success ? "OK" : "Failed"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(147, "<hr class=\"hr\">");
        }

        builder.AddMarkupContent(148, "<div style=\"font-size:13px;font-weight:600;margin-bottom:2px\">Webhooks</div>");
        builder.AddMarkupContent(149, "<div class=\"muted\" style=\"font-size:11.5px;margin-bottom:10px\">Generate the URL + shared secret to paste into the upstream provider's webhook config. The secret is shown <strong>once</strong>; rotating it invalidates the old one immediately.</div>");
        // The card describes the loaded registration. The secret itself is never part of this
        // view, only the source, algorithm, header and times.
        if (_webhookView != null)
        {
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "card");
            builder.AddAttribute(152, "style", "padding:10px 12px;margin-bottom:8px;font-size:12px");
            builder.OpenElement(153, "strong");
            builder.AddContent(154, _webhookView.SourceId);
            builder.CloseElement();
            builder.AddMarkupContent(155, " — ");
            builder.AddContent(156, _webhookView.Algorithm);
            builder.AddContent(157, " via ");
            builder.OpenElement(158, "code");
            builder.AddContent(159, _webhookView.SignatureHeader);
            builder.CloseElement();
            builder.AddMarkupContent(160, " · created ");
            builder.AddContent(161, _webhookView.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
            // "Last rotated" appears only when UpdatedAt has a value.
            if (_webhookView.UpdatedAt is DateTime updatedAt)
            {
                builder.OpenElement(162, "span");
                builder.AddMarkupContent(163, " · last rotated ");
                builder.AddContent(164, updatedAt.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(165, "<div class=\"muted\" style=\"font-size:11.5px;margin-bottom:8px\">No webhook registered yet for this plugin.</div>");
        }

        builder.OpenElement(166, "button");
        builder.AddAttribute(167, "class", "btn mb-8");
        builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateWebhook));
        builder.AddAttribute(169, "disabled", _generatingWebhook);
        AddIcon(builder, 170, "bolt", 13);
        builder.AddMarkupContent(173, " ");
        // The label reads Working… during the call, Generate when no registration is loaded, and
        // Rotate once one exists.
        builder.AddContent(174, _generatingWebhook ? "Working…" : _webhookView == null ? "Generate webhook secret" : "Rotate webhook secret");
        builder.CloseElement();

        // The URL and secret render only after a successful generate or rotate. The next click
        // clears _webhookGenResult and hides them.
        if (_webhookGenResult != null && _webhookGenResult.Success)
        {
            const string codeStyle = "display:block;background:#0f1115;color:#e6e9ef;padding:6px 8px;border-radius:4px;margin:4px 0;word-break:break-all";
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "banner success mb-8");
            AddBannerIcon(builder, 177, "check");
            builder.OpenElement(183, "div");
            builder.AddMarkupContent(184, "<div style=\"font-weight:600;font-size:12px\">Webhook URL</div>");
            builder.OpenElement(185, "code");
            builder.AddAttribute(186, "style", codeStyle);
            builder.AddContent(187, _webhookGenResult.WebhookUrl);
            builder.CloseElement();
            builder.AddMarkupContent(189, "<div style=\"font-weight:600;font-size:12px;margin-top:6px\">Shared secret (shown once)</div>");
            builder.OpenElement(190, "code");
            builder.AddAttribute(191, "style", codeStyle);
            builder.AddContent(192, _webhookGenResult.Secret);
            builder.CloseElement();
            builder.AddMarkupContent(194, "<div class=\"muted\" style=\"font-size:10.5px;margin-top:2px\">Paste both into the upstream provider's webhook config now. Navigating away hides the secret.</div>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_webhookGenResult != null && !_webhookGenResult.Success)
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "banner danger mb-8");
            AddBannerIcon(builder, 197, "alert");
            builder.OpenElement(202, "div");
            builder.AddContent(203, _webhookGenResult.Error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The scope select, config inputs and save button render only when the plugin declares
        // required config entries; otherwise a banner says there is nothing to configure.
        if (detail.RequiredConfig != null && detail.RequiredConfig.Count > 0)
        {
            builder.AddMarkupContent(204, "<hr class=\"hr\">");
            builder.AddMarkupContent(205, "<div style=\"font-size:13px;font-weight:600;margin-bottom:8px\">System settings</div>");
            builder.OpenElement(206, "div");
            builder.AddAttribute(207, "style", "margin-bottom:12px;max-width:360px");
            builder.AddMarkupContent(208, "<div class=\"uppercase-label mb-4\">Save settings for</div>");
            builder.OpenElement(209, "select");
            builder.AddAttribute(210, "class", "input select");
            builder.AddAttribute(211, "value", BindConverter.FormatValue(_configScope));
            // CreateBinder with SetUpdatesAttributeName gives two-way binding. The chosen option
            // is written to _configScope, and the value attribute is kept in step on re-render.
            builder.AddAttribute(212, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _configScope = value, _configScope));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(213, "option");
            builder.AddAttribute(214, "value", "user");
            builder.AddContent(215, "Just me");
            builder.CloseElement();
            // Non-admins see only Just me, so they can only send the user scope from this page.
            if (_isAdmin)
            {
                builder.OpenElement(216, "option");
                builder.AddAttribute(217, "value", "tenant");
                builder.AddContent(218, "All users in my organization");
                builder.CloseElement();
                builder.OpenElement(220, "option");
                builder.AddAttribute(221, "value", "system");
                builder.AddContent(222, "System default");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            foreach (var entry in detail.RequiredConfig)
            {
                // A missing type counts as string, and matching ignores case. For example,
                // "Boolean" becomes "boolean" and renders the toggle.
                var type = entry.Type?.ToLowerInvariant() ?? "string";
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "mb-12");
                if (type == "boolean")
                {
                    builder.OpenElement(225, "label");
                    builder.AddAttribute(226, "class", "row");
                    builder.AddAttribute(227, "style", "gap:8px;cursor:pointer");
                    builder.OpenElement(228, "span");
                    // The toggle state reads the local value first and then the entry default. For
                    // example, with no local value and Default "true", the toggle shows as on.
                    builder.AddAttribute(229, "class", "toggle " + (ParseBool(GetConfigValue(entry.Key) ?? entry.Default) ? "on" : ""));
                    builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        // A click stores the negated state as lowercase text. In the example
                        // above, the first click stores "false", and from then on the local value
                        // takes precedence over the default.
                        SetConfigValue(entry.Key, (!ParseBool(GetConfigValue(entry.Key) ?? entry.Default)).ToString().ToLowerInvariant());
                    }));
                    builder.CloseElement();
                    builder.OpenElement(232, "span");
                    builder.AddAttribute(233, "class", "fs-12");
                    builder.AddContent(234, entry.Key);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "class", "uppercase-label mb-4");
                    builder.AddContent(237, entry.Key);
                    builder.CloseElement();
                    if (type == "password")
                    {
                        builder.OpenElement(238, "input");
                        builder.AddAttribute(239, "class", "input");
                        builder.AddAttribute(240, "type", "password");
                        // The stored value is never put into the box. The placeholder only signals
                        // that a value exists.
                        builder.AddAttribute(241, "placeholder", GetConfigValue(entry.Key) != null ? "••••••••" : "");
                        builder.AddAttribute(242, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                        {
                            var value = e.Value?.ToString();
                            // An empty input is ignored, so clearing the box keeps the existing
                            // value instead of blanking it.
                            if (!string.IsNullOrEmpty(value))
                                SetConfigValue(entry.Key, value);
                        }));
                        builder.CloseElement();
                    }
                    else if (type == "number")
                    {
                        builder.OpenElement(243, "input");
                        builder.AddAttribute(244, "class", "input");
                        builder.AddAttribute(245, "type", "number");
                        // The value falls back to the entry default and then to an empty string.
                        // The text is stored as typed, with no numeric check here.
                        builder.AddAttribute(246, "value", GetConfigValue(entry.Key) ?? entry.Default ?? "");
                        builder.AddAttribute(247, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetConfigValue(entry.Key, e.Value?.ToString() ?? string.Empty)));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(248, "input");
                        builder.AddAttribute(249, "class", "input");
                        // Only url keeps its own input type, and every other type, including
                        // string, renders as text.
                        builder.AddAttribute(250, "type", type == "url" ? "url" : "text");
                        builder.AddAttribute(251, "value", GetConfigValue(entry.Key) ?? entry.Default ?? "");
                        builder.AddAttribute(252, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetConfigValue(entry.Key, e.Value?.ToString() ?? string.Empty)));
                        builder.CloseElement();
                    }
                }
                if (!string.IsNullOrEmpty(entry.Description))
                {
                    builder.OpenElement(253, "div");
                    builder.AddAttribute(254, "class", "muted");
                    builder.AddAttribute(255, "style", "font-size:10.5px;margin-top:3px");
                    builder.AddContent(256, entry.Description);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(257, "button");
            builder.AddAttribute(258, "class", "btn accent");
            builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfig));
            // Disabled while SaveConfig runs; the label switches to Saving… for that time.
            builder.AddAttribute(260, "disabled", _saving);
            builder.AddContent(261, _saving ? "Saving…" : "Save configuration");
            builder.CloseElement();

            if (_saveSuccess)
            {
                builder.OpenElement(262, "div");
                builder.AddAttribute(263, "class", "banner success");
                builder.AddAttribute(264, "style", "margin-top:10px");
                AddBannerIcon(builder, 265, "check");
                builder.AddMarkupContent(270, "<div>Configuration saved.</div>");
                builder.CloseElement();
            }
            // Shows the shared error text, which can also come from loading or from consent
            // changes on the operations tab.
            if (_saveError != null)
            {
                builder.OpenElement(271, "div");
                builder.AddAttribute(272, "class", "banner danger");
                builder.AddAttribute(273, "style", "margin-top:10px");
                AddBannerIcon(builder, 274, "alert");
                builder.OpenElement(279, "div");
                builder.AddContent(280, _saveError);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.AddMarkupContent(281, "<hr class=\"hr\">");
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "banner");
            AddBannerIcon(builder, 284, "bolt");
            builder.AddMarkupContent(289, "<div>This plugin has no configurable settings.</div>");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderOperationsTab(RenderTreeBuilder builder, ValraVan.UI.Abstractions.Models.UiPluginDetail detail)
    {
        // The table renders only when the plugin lists operation categories, and otherwise a
        // banner says none are registered.
        if (detail.OperationCategories != null && detail.OperationCategories.Count > 0)
        {
            builder.AddMarkupContent(290, "<div style=\"font-size:13px;font-weight:600;margin-bottom:2px\">Operation control</div>");
            builder.AddMarkupContent(291, "<div class=\"muted\" style=\"font-size:11.5px;margin-bottom:10px\">Set consent level per operation. <strong>Allow</strong> = always permitted, <strong>AllowOtp</strong> = one-time prompt, <strong>Ask</strong> = ask every time, <strong>Block</strong> = denied.</div>");
            builder.OpenElement(292, "div");
            builder.AddAttribute(293, "class", "card p-0");
            builder.OpenElement(294, "table");
            builder.AddAttribute(295, "class", "table");
            builder.AddMarkupContent(296, "<thead><tr><th>Operation</th><th style=\"width:170px\">Consent level</th><th style=\"width:180px\">Expires</th></tr></thead>");
            builder.OpenElement(297, "tbody");
            foreach (var op in detail.OperationCategories)
            {
                builder.OpenElement(298, "tr");
                builder.OpenElement(299, "td");
                builder.OpenElement(300, "code");
                builder.AddContent(301, op);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(303, "td");
                builder.OpenElement(304, "select");
                builder.AddAttribute(305, "class", "input select");
                // Shows the stored level, or Ask when there is none.
                builder.AddAttribute(306, "value", GetOperationConsentLevel(op));
                // Enum.Parse turns the selected option's text into a consent level. It depends on
                // the option values below being UiConsentLevel member names.
                builder.AddAttribute(307, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    SetOperationConsent(op, Enum.Parse<ValraVan.UI.Abstractions.Models.UiConsentLevel>(e.Value!.ToString()!))));
                // AddOption uses base through base+2, and the bases are spaced four apart.
                AddOption(builder, 308, "Allow");
                AddOption(builder, 312, "AllowOtp");
                AddOption(builder, 316, "Ask");
                AddOption(builder, 320, "Block");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(324, "td");
                builder.OpenElement(325, "input");
                builder.AddAttribute(326, "class", "input");
                builder.AddAttribute(327, "type", "date");
                // A null expiration yields a null value attribute, which leaves the date input
                // empty.
                builder.AddAttribute(328, "value", GetOperationExpiration(op)?.ToString("yyyy-MM-dd"));
                // Goes through OnExpirationChanged, which parses the raw text before saving.
                builder.AddAttribute(329, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnExpirationChanged(op, e.Value?.ToString())));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(330, "div");
            builder.AddAttribute(331, "class", "banner");
            AddBannerIcon(builder, 332, "bolt");
            builder.AddMarkupContent(337, "<div>No operations registered for this plugin.</div>");
            builder.CloseElement();
        }
    }

    private void RenderRedactionTab(RenderTreeBuilder builder, ValraVan.UI.Abstractions.Models.UiPluginDetail detail)
    {
        if (detail.RedactionRules != null && detail.RedactionRules.Count > 0)
        {
            builder.OpenElement(338, "div");
            builder.AddAttribute(339, "class", "card p-0");
            builder.OpenElement(340, "table");
            builder.AddAttribute(341, "class", "table");
            builder.AddMarkupContent(342, "<thead><tr><th>Property</th><th class=\"w-110\">Kind</th><th class=\"w-160\">Category</th></tr></thead>");
            builder.OpenElement(343, "tbody");
            foreach (var rule in detail.RedactionRules)
            {
                builder.OpenElement(344, "tr");
                builder.OpenElement(345, "td");
                builder.OpenElement(346, "code");
                builder.AddContent(347, rule.PropertyPath);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(349, "td");
                builder.OpenElement(350, "span");
                // A Kind equal to the enum's default value gets a danger chip, and any other kind
                // gets a warn chip.
                builder.AddAttribute(351, "class", "chip " + (rule.Kind == default(ValraVan.UI.Abstractions.Models.UiRedactionKind) ? "danger" : "warn"));
                builder.AddContent(352, rule.Kind);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(354, "td");
                builder.AddContent(355, rule.Category);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(356, "div");
            builder.AddAttribute(357, "class", "banner");
            AddBannerIcon(builder, 358, "shield");
            builder.AddMarkupContent(363, "<div>No redaction rules for this plugin.</div>");
            builder.CloseElement();
        }
    }

    private void RenderTaxonomyTab(RenderTreeBuilder builder, ValraVan.UI.Abstractions.Models.UiPluginDetail detail)
    {
        if (detail.TaxonomyRows != null && detail.TaxonomyRows.Count > 0)
        {
            builder.OpenElement(364, "div");
            builder.AddAttribute(365, "class", "card p-0");
            builder.OpenElement(366, "table");
            builder.AddAttribute(367, "class", "table");
            builder.AddMarkupContent(368, "<thead><tr><th style=\"width:220px\">Canonical</th><th>Plugin terms</th></tr></thead>");
            builder.OpenElement(369, "tbody");
            foreach (var row in detail.TaxonomyRows)
            {
                builder.OpenElement(370, "tr");
                builder.OpenElement(371, "td");
                builder.AddAttribute(372, "style", "font-weight:600");
                builder.AddContent(373, row.Canonical);
                builder.CloseElement();
                builder.OpenElement(375, "td");
                builder.AddAttribute(376, "class", "mono");
                // Each row's terms are shown as one comma-separated string. For example, three
                // terms a, b and c render as "a, b, c".
                builder.AddContent(377, string.Join(", ", row.Terms));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(378, "div");
            builder.AddAttribute(379, "class", "banner");
            AddBannerIcon(builder, 380, "taxonomy");
            builder.AddMarkupContent(385, "<div>No taxonomy mappings for this plugin.</div>");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The same text is used for the option's value and its label. That is what makes the consent
    /// select's Enum.Parse see the member name.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string value)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, value);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps an icon in a span with the icon class. It takes sequence through sequence+4, because
    /// AddIcon uses three numbers starting at sequence+2.
    /// </summary>
    private static void AddBannerIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "icon");
        AddIcon(builder, sequence + 2, name, 13);
        builder.CloseElement();
    }

    /// <summary>
    /// Renders GfIcon with the given name and size and consumes sequence through sequence+2.
    /// Callers must start their next number after that range.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<GfIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }
}
