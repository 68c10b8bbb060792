/*
 * Runs a plugin operation through DataService and, for the error codes CONSENT_REQUIRED,
 * CONSENT_OTP_CHALLENGE and CONSENT_DENIED, stores the operation and shows an approval,
 * identity-verification or blocked modal in place of the result. Approving mints a signed
 * "user-approved" token and retries the stored operation. Verifying opens an OpenID Connect login
 * popup with PKCE, and JavaScript reports back through OnOAuthCallback, which retries with an
 * "otp" token. Either retry can lead into another modal, and a success goes to the completion
 * callbacks. The pending fields link these steps: ExecuteWithConsentAsync fills them, Deny clears
 * them and Dismiss keeps them.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ValraVan.UI.Kit;

/// <summary>
/// Presents consent and OTP verification modals when plugin ExecuteAsync returns
/// a consent challenge. Blocked operations are fixed rule outcomes: show the exact
/// denial reason and do not display an approval-like action.
/// </summary>
public class ConsentGate : ComponentBase, IDisposable
{
    [Inject] private IAppConfiguration AppConfig { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IIdentityContext Identity { get; set; } = default!;
    /// <summary>
    /// Issues the signed tokens attached to retries; the first argument ("user-approved" or "otp")
    /// records which step produced the approval.
    /// </summary>
    [Inject] private IUiConsentTokenService ConsentTokenService { get; set; } = default!;
    [Inject] private GfLocalizer L { get; set; } = default!;
    [Inject] private IPluginPageDataService DataService { get; set; } = default!;

    /// <summary>Plugin name associated with this consent gate.</summary>
    [Parameter, EditorRequired] public string PluginName { get; set; } = "";

    /// <summary>Page scope context carrying the authenticated user and page info.</summary>
    [Parameter, EditorRequired] public UiScopeContext Scope { get; set; } = default!;

    /// <summary>
    /// Raised after a successful retry only when OnActionCompletedWithResult has no delegate;
    /// FireActionCompletedAsync picks between the two.
    /// </summary>
    [Parameter] public EventCallback OnActionCompleted { get; set; }

    /// <summary>
    /// Like OnActionCompleted but passes the result of the operation that
    /// succeeded after approval or verification.
    /// </summary>
    [Parameter] public EventCallback<PluginPageResult> OnActionCompletedWithResult { get; set; }

    // ── Modal state ──
    private bool _consentVisible;
    /// <summary>
    /// Visibility flags are independent; each modal is drawn in its own region with sequence 0, 1
    /// or 2.
    /// </summary>
    private bool _otpVisible;
    private bool _blockVisible;
    /// <summary>
    /// True while an approval retry or popup launch runs; it disables the accent button and
    /// switches its label to "Approving…" or "Starting…".
    /// </summary>
    private bool _processing;

    // ── Error / blocked display state ──
    private string? _consentError;
    private string? _otpError;
    /// <summary>
    /// Text for the blocked modal: the server's error text, or a fixed fallback when that is null.
    /// </summary>
    private string? _blockMessage;

    // ── Pending action context ──
    private string? _pendingPluginName;
    /// <summary>
    /// Set by every failed ExecuteWithConsentAsync call and read by both retries; only Deny clears
    /// it, so a dismissed modal's operation can still be retried by a late OAuth callback.
    /// </summary>
    private string? _pendingOperationName;
    /// <summary>
    /// Display label taken from the error text, falling back to the operation name.
    /// </summary>
    private string? _pendingOperationCategory;
    /// <summary>
    /// Holds the caller's dictionary by reference, so the retry sends that same instance.
    /// </summary>
    private Dictionary<string, string?>? _pendingParameters;

    // Signed approval token sent along with the retried operation.
    private string? _consentToken;

    // ── JS interop ──
    private DotNetObjectReference<ConsentGate>? _dotNetRef;

    // ── PKCE state (public client) ──
    private string? _pendingCodeVerifier;

    /// <summary>
    /// JavaScript uses this reference to call OnOAuthCallback once the popup finishes; Dispose
    /// releases it.
    /// </summary>
    protected override void OnInitialized()
    {
        _dotNetRef = DotNetObjectReference.Create(this);
    }

    // ── Rendering ──

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_consentVisible)
        {
            // Clicking the scrim only dismisses and keeps the pending context, while the header
            // close button denies and clears it.
            RenderModal(builder, 0, "color:var(--warn-text);display:flex", "shield", "Consent required",
                OnClick(Dismiss), OnClick(Deny),
                body =>
                {
                    RenderBanner(body, 0, "banner warn", "alert",
                        "This operation requires your explicit approval before it can proceed.");
                    RenderPendingDetails(body, 1);
                    if (_consentError != null)
                        RenderBanner(body, 2, "banner danger", "alert", _consentError);
                },
                footer =>
                {
                    RenderButton(footer, 0, "btn", "Deny", OnClick(Deny));
                    // Disabled while _processing, so a second approval cannot start before the
                    // first finishes.
                    RenderButton(footer, 1, "btn accent", _processing ? "Approving…" : "Approve",
                        OnClick(ApproveAsk), _processing);
                });
        }

        if (_otpVisible)
        {
            RenderModal(builder, 1, "color:var(--danger-text);display:flex", "shield", "Identity verification required",
                OnClick(Dismiss), OnClick(Deny),
                body =>
                {
                    RenderBanner(body, 0, "banner", "bolt",
                        "This operation requires identity verification. You will be redirected to re-authenticate through your identity provider.");
                    RenderPendingDetails(body, 1);
                    if (_otpError != null)
                        RenderBanner(body, 2, "banner danger", "alert", _otpError);
                },
                footer =>
                {
                    RenderButton(footer, 0, "btn", "Cancel", OnClick(Deny));
                    // The same disable rule keeps a second popup from being launched while one is
                    // starting.
                    RenderButton(footer, 1, "btn accent", _processing ? "Starting…" : "Verify identity",
                        OnClick(StartKeycloakVerification), _processing);
                });
        }

        if (_blockVisible)
        {
            // Scrim, close icon and Close button all just hide this modal, and no approve action
            // is offered.
            RenderModal(builder, 2, "color:var(--danger-text);display:flex", "alert", "Operation blocked",
                OnClick(CloseBlock), OnClick(CloseBlock),
                body => RenderBanner(body, 0, "banner danger", "alert", _blockMessage),
                footer => RenderButton(footer, 0, "btn", "Close", OnClick(CloseBlock)));
        }
    }

    /// <summary>
    /// Wraps everything in a region, so the inner sequence numbers 0–25 restart for each modal and
    /// cannot clash with the caller's sequences.
    /// </summary>
    private void RenderModal(
        RenderTreeBuilder builder,
        int sequence,
        string headerStyle,
        string headerIcon,
        string title,
        EventCallback<MouseEventArgs> onScrimClick,
        EventCallback<MouseEventArgs> onCloseClick,
        RenderFragment body,
        RenderFragment footer)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-scrim");
        builder.AddAttribute(2, "onclick", onScrimClick);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        // Keeps clicks inside the dialog from bubbling up to the scrim, which would otherwise run
        // onScrimClick.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // Header: icon, title and close button
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-hd");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "style", headerStyle);
        RenderIcon(builder, 10, headerIcon, 13);
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "modal-title");
        builder.AddContent(13, title);
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "spacer");
        builder.CloseElement();
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(18, "onclick", onCloseClick);
        RenderIcon(builder, 19, "x", 12);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "modal-bd");
        // Body and footer arrive as fragments, so every modal shares this frame and differs only
        // in its content.
        builder.AddContent(22, body);
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "modal-ft");
        builder.AddContent(25, footer);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the category taken from the error text rather than the raw operation name whenever one
    /// was extracted.
    /// </summary>
    private void RenderPendingDetails(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        RenderField(builder, 2, "Plugin", _pendingPluginName);
        RenderField(builder, 3, "Operation", _pendingOperationCategory);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderField(RenderTreeBuilder builder, int sequence, string label, string? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fld-row");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "muted");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null text renders an empty div with only the icon.
    /// </summary>
    private static void RenderBanner(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "icon");
        RenderIcon(builder, 4, icon, 13);
        builder.CloseElement();
        builder.OpenElement(5, "div");
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderButton(
        RenderTreeBuilder builder,
        int sequence,
        string cssClass,
        string text,
        EventCallback<MouseEventArgs> onClick,
        bool disabled = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", onClick);
        // Passed as a bool, so Blazor omits the attribute when false and renders it when true.
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Its own region lets callers pass any sequence number without shifting the ones inside.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<GfIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The component is the callback receiver, so Blazor re-renders it after the handler; these
    /// overloads cover the synchronous handlers Deny, Dismiss and CloseBlock.
    /// </summary>
    private EventCallback<MouseEventArgs> OnClick(Action handler)
        => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// The async overload serves ApproveAsk and StartKeycloakVerification.
    /// </summary>
    private EventCallback<MouseEventArgs> OnClick(Func<Task> handler)
        => EventCallback.Factory.Create<MouseEventArgs>(this, handler);

    /// <summary>
    /// Execute a plugin operation, handling consent and OTP challenges automatically.
    /// Returns the result on success, or null if consent/OTP is needed (modal is shown).
    /// </summary>
    public async Task<PluginPageResult?> ExecuteWithConsentAsync(
        string operationName,
        Dictionary<string, string?>? parameters = null)
    {
        // Sends whatever _consentToken holds; a success clears it below.
        var result = await DataService.ExecuteAsync(
            PluginName, operationName, Scope, parameters, _consentToken);

        if (result.Success)
        {
            // Clear any token left over from an earlier approval round.
            _consentToken = null;
            return result;
        }

        // Store pending action context
        StorePendingAction(operationName, parameters, result.Error);

        // Check for consent/OTP error codes
        if (result.ErrorCode == "CONSENT_REQUIRED")
        {
            // Clears any error left from an earlier round. Returning null tells the caller the
            // result now waits on the user.
            _consentError = null;
            _consentVisible = true;
            StateHasChanged();
            return null;
        }

        if (result.ErrorCode == "CONSENT_OTP_CHALLENGE")
        {
            _otpError = null;
            _otpVisible = true;
            StateHasChanged();
            return null;
        }

        if (result.ErrorCode == "CONSENT_DENIED")
        {
            // A null server message is replaced by a fixed sentence, so the blocked modal is never
            // empty.
            _blockMessage = result.Error ?? "This operation has been blocked by a consent rule.";
            _blockVisible = true;
            StateHasChanged();
            return null;
        }

        // Other error — return it so the caller can handle it
        return result;
    }

    // ── Consent approval ──

    private async Task ApproveAsk()
    {
        // The finally block resets this flag and re-renders, whichever branch returns.
        _processing = true;
        _consentError = null;
        try
        {
            // Mint a signed token and retry the same operation carrying it,
            // under a fresh CorrelationId.
            var correlationId = Guid.NewGuid().ToString("N");
            // The token carries the origin, user id, plugin, operation and the new correlationId,
            // and that same correlationId is then passed to ExecuteAsync.
            _consentToken = ConsentTokenService.CreateSignedToken(
                "user-approved", Scope.UserId,
                _pendingPluginName ?? string.Empty, _pendingOperationName ?? string.Empty,
                correlationId);

            // Hidden before the await, so the modal closes while the retry runs.
            _consentVisible = false;
            StateHasChanged();

            // The null-forgiving operators hold because this modal only opens after
            // StorePendingAction, and Deny hides it when clearing the pending context.
            var result = await DataService.ExecuteAsync(
                _pendingPluginName!, _pendingOperationName!, Scope, _pendingParameters, _consentToken, correlationId);
            // The token is meant for this one retry; clearing it keeps it off later
            // ExecuteWithConsentAsync calls.
            _consentToken = null;

            if (result.Success)
            {
                await FireActionCompletedAsync(result);
                return;
            }

            // If the retry surfaced an OTP challenge, chain into OTP flow
            if (result.ErrorCode == "CONSENT_OTP_CHALLENGE")
            {
                // No StateHasChanged is needed here because finally re-renders after every branch.
                _otpError = null;
                _otpVisible = true;
                return;
            }

            // A denial is a fixed rule outcome: show the block dialog instead
            if (result.ErrorCode == "CONSENT_DENIED")
            {
                _blockMessage = result.Error ?? "This operation has been blocked by a consent rule.";
                _blockVisible = true;
                return;
            }

            // Otherwise reopen the consent modal with the error
            _consentError = L.Error(result.ErrorCode, result.Error) is { Length: > 0 } e ? e : "Operation failed.";
            _consentVisible = true;
        }
        catch (Exception ex)
        {
            // Failures in token minting or the call reopen the consent modal with the message. The
            // pending context stays, so Approve can be tried again.
            _consentError = "Approval failed: " + ex.Message;
            _consentVisible = true;
        }
        finally
        {
            _processing = false;
            StateHasChanged();
        }
    }

    // ── OTP verification (Keycloak step-up via popup window) ──

    private async Task StartKeycloakVerification()
    {
        _processing = true;
        _otpError = null;
        // Rendered right away, so the button shows "Starting…" before the JavaScript call.
        StateHasChanged();

        try
        {
            var authority = AppConfig.OidcAuthority ?? "";
            var clientId = AppConfig.OidcClientId ?? "valravan-ui";
            // The redirect URI is percent-encoded because it is a query value; when
            // OidcPublicBaseUrl is null, GetBaseUrl yields the localhost address.
            var redirectUri = Uri.EscapeDataString((AppConfig.OidcPublicBaseUrl ?? GetBaseUrl()) + "/auth/otp-callback");
            var state = Guid.NewGuid().ToString("N");

            // PKCE (public client — no secret)
            var codeVerifier = GenerateCodeVerifier();
            var codeChallenge = GenerateCodeChallenge(codeVerifier);
            // Stored on the component; each new start overwrites the previous verifier.
            _pendingCodeVerifier = codeVerifier;

            // acr_values=2 requests the step-up authentication level
            var authUrl =
                $"{authority}/protocol/openid-connect/auth" +
                $"?client_id={clientId}&response_type=code" +
                $"&scope=openid" +
                $"&redirect_uri={redirectUri}&prompt=login" +
                $"&acr_values=2" +
                $"&state={state}&code_challenge={codeChallenge}&code_challenge_method=S256";

            // Open popup window and wait for the callback
            await JS.InvokeVoidAsync("valravanOAuth.openPopup", authUrl, _dotNetRef);
        }
        catch (Exception ex)
        {
            _otpError = "Failed to start verification: " + ex.Message;
        }
        finally
        {
            // Popup is open; the callback will handle the result.
            _processing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// 32 random bytes base64-encode to 44 characters with one '=' pad; trimming it and swapping
    /// '+' and '/' gives a 43-character base64url verifier.
    /// </summary>
    private static string GenerateCodeVerifier()
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static string GenerateCodeChallenge(string verifier)
    {
        // The 32-byte SHA-256 hash of the verifier likewise becomes 43 base64url characters, which
        // matches code_challenge_method=S256 in the URL.
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Called by JS when the popup window completes OTP verification.
    /// </summary>
    [JSInvokable]
    public Task OnOAuthCallback(string status, string? message)
    {
        // JavaScript calls arrive outside the renderer's context; InvokeAsync moves the work onto
        // it so that field changes and StateHasChanged are valid.
        return InvokeAsync(async () =>
        {
            // Closes the OTP modal first; each failure branch below reopens it with an error.
            _otpVisible = false;
            _processing = false;
            StateHasChanged();

            if (status == "success")
            {
                // OTP succeeded — re-execute the pending operation with a
                // signed "otp" origin token on a new CorrelationId.
                // Pending context is gone if the dialog was dismissed meanwhile.
                if (_pendingPluginName is null || _pendingOperationName is null)
                {
                    // Reached after Deny has cleared the pending context; the user is asked to
                    // start the action again.
                    _otpError = "Verification completed but the dialog was dismissed — please retry the action.";
                    _otpVisible = true;
                    StateHasChanged();
                    return;
                }

                var correlationId = Guid.NewGuid().ToString("N");
                // Same token shape as in ApproveAsk, but with the origin "otp".
                _consentToken = ConsentTokenService.CreateSignedToken(
                    "otp", Scope.UserId,
                    _pendingPluginName ?? string.Empty, _pendingOperationName ?? string.Empty,
                    correlationId);

                var result = await DataService.ExecuteAsync(
                    _pendingPluginName, _pendingOperationName, Scope, _pendingParameters, _consentToken, correlationId);
                // Cleared so this one-use token cannot ride along on later calls.
                _consentToken = null;

                if (result.Success)
                {
                    await FireActionCompletedAsync(result);
                }
                else if (result.ErrorCode == "CONSENT_DENIED")
                {
                    _blockMessage = result.Error ?? "This operation has been blocked by a consent rule.";
                    _blockVisible = true;
                }
                else
                {
                    // A null or empty localized message falls back to the fixed text, and the OTP
                    // modal reopens so the user can verify again.
                    _otpError = L.Error(result.ErrorCode, result.Error) is { Length: > 0 } e
                        ? e : "Operation failed after verification.";
                    _otpVisible = true;
                }
                StateHasChanged();
            }
            else
            {
                // Any status other than "success" reopens the modal with JavaScript's message, or
                // a cancellation note when that message is empty.
                _otpError = string.IsNullOrEmpty(message) ? "Verification was cancelled." : message;
                _otpVisible = true;
                StateHasChanged();
            }
        });
    }

    /// <summary>
    /// Fires the result-carrying callback when a subscriber exists, otherwise
    /// the parameterless callback.
    /// </summary>
    private Task FireActionCompletedAsync(PluginPageResult result)
    {
        // Exactly one callback fires: the result-bearing one when a delegate is bound, otherwise
        // the parameterless one.
        return OnActionCompletedWithResult.HasDelegate
            ? OnActionCompletedWithResult.InvokeAsync(result)
            : OnActionCompleted.InvokeAsync();
    }

    // ── Modal dismissal ──

    private void Deny()
    {
        // Hides both modals and forgets the operation; an OAuth success that arrives afterwards
        // lands in the dismissed-dialog branch.
        _consentVisible = false;
        _otpVisible = false;
        ClearPending();
    }

    private void Dismiss()
    {
        // Keeps the pending context, so a popup that finishes later can still retry the operation.
        _consentVisible = false;
        _otpVisible = false;
    }

    private void CloseBlock()
    {
        _blockVisible = false;
    }

    // ── Helpers ──

    private void StorePendingAction(
        string operationName,
        Dictionary<string, string?>? parameters,
        string? error)
    {
        // Captures PluginName now, so a later parameter change does not alter the retry target.
        _pendingPluginName = PluginName;
        _pendingOperationName = operationName;
        // Null or unmatched error text leaves the raw operation name as the label.
        _pendingOperationCategory = ExtractOperationCategory(error) ?? operationName;
        _pendingParameters = parameters;
    }

    private void ClearPending()
    {
        _pendingPluginName = null;
        _pendingOperationName = null;
        _pendingOperationCategory = null;
        _pendingParameters = null;
    }

    private string GetBaseUrl()
    {
        return AppConfig.OidcPublicBaseUrl ?? "https://localhost:5001";
    }

    /// <summary>
    /// Extracts the operation category from a consent error message.
    /// e.g. "Consent required for c76mf:2:1700000000000" → "c76mf"
    /// </summary>
    private static string? ExtractOperationCategory(string? error)
    {
        // Example: "Consent required for abc:1" gives detail "abc:1" and colonIndex 3, so "abc";
        // without a colon the whole detail returns; a leading colon (index 0) also returns the
        // whole detail.
        if (error is null) return null;
        const string prefix = "Consent required for ";
        if (!error.StartsWith(prefix)) return null;
        var detail = error[prefix.Length..];
        var colonIndex = detail.IndexOf(':');
        return colonIndex > 0 ? detail[..colonIndex] : detail;
    }

    public void Dispose()
    {
        // Releases the interop reference; a callback from JavaScript after this point can no
        // longer reach the component.
        _dotNetRef?.Dispose();
    }
}
