/*
 * Checks whether the calling user's saved token for one plugin is accepted by that plugin's
 * service, and returns a pass/fail result with a readable message. The public entry point first
 * resolves the caller's scope, then dispatches on the lower-cased plugin key to one private tester
 * per service. Each tester follows the same path: read the per-user credential dictionary, read
 * any needed settings, send one request through a named client with a 10-second timeout, and turn
 * the status code or JSON body into a result. Every tester catches all exceptions, so callers get
 * a result object rather than an error.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server implementation of the UiPluginCredentialTester port — tests
/// each plugin's configured token by calling the plugin's lightest
/// authenticated endpoint and reporting success / failure with a
/// human-readable message. Used by the Configuration page's
/// "Test connection" row buttons.
///
/// Per-plugin endpoints:
///   • GitHub       : GET /user — returns the authenticated login on 200.
///   • Jira         : GET /rest/api/3/myself — returns displayName on 200.
///   • Slack        : GET /auth.test — returns team name on 200.
///   • Google Drive : GET /drive/v3/about — returns the user's email on 200.
///   • Linear       : POST /graphql viewer query — returns the viewer's name.
///   • others       : reported as not supported.
/// </summary>
public sealed class ServerPluginCredentialTester : IUiPluginCredentialTester
{
    /// <summary>
    /// Supplies the per-user secret dictionary for a plugin name. Each tester reads its own key
    /// from it, such as the personal access token, bot token or API key.
    /// </summary>
    private readonly IUserCredentialResolver _credentialResolver;
    private readonly IPluginConfigurationService _configService;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Its result is passed into every credential and setting lookup, so each test reads only the
    /// current caller's own values.
    /// </summary>
    private readonly PluginDetailScopeResolver _scope;

    public ServerPluginCredentialTester(
        IUserCredentialResolver credentialResolver,
        IPluginConfigurationService configService,
        IHttpClientFactory httpFactory,
        PluginDetailScopeResolver scope)
    {
        _credentialResolver = credentialResolver;
        _configService = configService;
        _httpFactory = httpFactory;
        _scope = scope;
    }

    /// <summary>
    /// A null scope stops the test before any lookup, and the result keeps Supported true so the UI
    /// still treats the plugin as testable. Only keys that no switch arm matches produce Supported
    /// false.
    /// </summary>
    public async Task<UiPluginCredentialTestResult> TestCredentialsAsync(
        string pluginKey, CancellationToken ct = default)
    {
        var scope = await _scope.ResolveAsync();
        if (scope is null)
            return new UiPluginCredentialTestResult(false,
                "Authentication required.", Supported: true);

        // Lower-casing makes "GitHub" and "GITHUB" match the same arm. A null key gives null
        // through the null-conditional operator and falls to the discard arm, so it is reported as
        // not supported.
        return pluginKey?.ToLowerInvariant() switch
        {
            "github" => await TestGitHubAsync(scope, ct),
            "jira"   => await TestJiraAsync(scope, ct),
            "slack"  => await TestSlackAsync(scope, ct),
            "gdrive" or "google-drive" => await TestGoogleDriveAsync(scope, ct),
            "linear" => await TestLinearAsync(scope, ct),
            _ => new UiPluginCredentialTestResult(false,
                "Test not supported for this plugin yet.",
                Supported: false),
        };
    }

    private async Task<UiPluginCredentialTestResult> TestGitHubAsync(
        ScopeContext scope, CancellationToken ct)
    {
        // Dictionary values are typed object, so each tester turns its token into a string with
        // ToString before testing it for blanks.
        var creds = await _credentialResolver.GetAsync<Dictionary<string, object>>(
            scope, pluginName: "github", ct);
        // The comparison to true is needed because TryGetValue through a null dictionary yields a
        // nullable bool. A missing dictionary therefore ends the same way as a missing key: no
        // token, and no HTTP call.
        var pat = creds?.TryGetValue("personalAccessToken", out var o) == true
            ? o?.ToString() : null;
        if (string.IsNullOrWhiteSpace(pat))
            return new UiPluginCredentialTestResult(false,
                "No PAT saved for this user.", Supported: true);

        // Only a null setting falls back to the public API host. A configured value lets the same
        // test target another GitHub API base.
        var baseUrl = await _configService.GetAsync("github",
            "Plugins:GitHub:ApiBaseUrl", scope);
        var api = baseUrl ?? "https://api.github.com";
        // Each plugin uses its own named client from the factory. The 10-second timeout limits how
        // long the test button waits, and an expired timeout surfaces as an exception in the catch
        // below.
        var http = _httpFactory.CreateClient("github-cred-test");
        http.Timeout = TimeSpan.FromSeconds(10);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                api.TrimEnd('/') + "/user");
            req.Headers.Authorization = new AuthenticationHeaderValue("token", pat);
            // The GitHub REST API expects a User-Agent header on every request, so the test sets a
            // fixed one.
            req.Headers.UserAgent.ParseAdd("ValraVan-PluginCredTest/1.0");
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Only 401 and 403 get specific wording. Any other non-success code, such as 404
                // from a wrong base URL, is reported by its number.
                var code = (int)resp.StatusCode;
                var detail = code switch
                {
                    401 => "Invalid PAT — GitHub returned 401 Unauthorized.",
                    403 => "PAT lacks the required scope or rate-limited.",
                    _ => $"GitHub returned {code}.",
                };
                return new UiPluginCredentialTestResult(false, detail, Supported: true);
            }
            // A success response whose body has no string "login" still counts as authenticated
            // and just gets the generic message.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var login = doc.RootElement.TryGetProperty("login", out var l)
                      && l.ValueKind == JsonValueKind.String
                      ? l.GetString() : null;
            return new UiPluginCredentialTestResult(true,
                string.IsNullOrEmpty(login) ? "Authenticated." : $"Authenticated as @{login}.",
                Supported: true);
        }
        catch (Exception ex)
        {
            // This catch also receives timeouts, DNS or TLS failures, JSON parse errors and
            // cancellation through ct. All of them become a failed result that carries the
            // exception message.
            return new UiPluginCredentialTestResult(false,
                $"Connection failed: {ex.Message}", Supported: true);
        }
    }

    private async Task<UiPluginCredentialTestResult> TestJiraAsync(
        ScopeContext scope, CancellationToken ct)
    {
        var creds = await _credentialResolver.GetAsync<Dictionary<string, object>>(
            scope, pluginName: "jira", ct);
        var apiToken = creds?.TryGetValue("apiToken", out var o) == true
            ? o?.ToString() : null;
        if (string.IsNullOrWhiteSpace(apiToken))
            return new UiPluginCredentialTestResult(false,
                "No Jira API token saved for this user.", Supported: true);

        // Jira needs three values: the token from the credential store, and the site URL and
        // account email from plugin configuration. If either setting is blank, the test ends
        // before any request is sent.
        var baseUrl = await _configService.GetAsync("jira",
            "Plugins:Jira:BaseUrl", scope);
        var email = await _configService.GetAsync("jira", "Plugins:Jira:Email", scope);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(email))
            return new UiPluginCredentialTestResult(false,
                "Jira base URL or account email not configured.", Supported: true);

        var http = _httpFactory.CreateClient("jira-cred-test");
        http.Timeout = TimeSpan.FromSeconds(10);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                baseUrl.TrimEnd('/') + "/rest/api/3/myself");
            // Jira Cloud auth: email + API token over HTTP Basic.
            var basic = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(email + ":" + apiToken));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
            // Asking for JSON keeps the success body in the form that the displayName parse below
            // expects.
            req.Headers.Accept.ParseAdd("application/json");
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var code = (int)resp.StatusCode;
                // A 404 is read as a bad base URL because the request path is fixed, so only the
                // configured prefix can be wrong.
                var detail = code switch
                {
                    401 => "Invalid credentials — Jira returned 401 Unauthorized.",
                    403 => "Token lacks permission or is blocked (403).",
                    404 => "Jira base URL looks wrong (404 on /myself).",
                    _ => $"Jira returned {code}.",
                };
                return new UiPluginCredentialTestResult(false, detail, Supported: true);
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var name = doc.RootElement.TryGetProperty("displayName", out var d)
                     && d.ValueKind == JsonValueKind.String
                     ? d.GetString() : null;
            return new UiPluginCredentialTestResult(true,
                string.IsNullOrEmpty(name) ? "Authenticated." : $"Authenticated as {name}.",
                Supported: true);
        }
        catch (Exception ex)
        {
            return new UiPluginCredentialTestResult(false,
                $"Connection failed: {ex.Message}", Supported: true);
        }
    }

    private async Task<UiPluginCredentialTestResult> TestSlackAsync(
        ScopeContext scope, CancellationToken ct)
    {
        var creds = await _credentialResolver.GetAsync<Dictionary<string, object>>(
            scope, pluginName: "slack", ct);
        var bot = creds?.TryGetValue("botToken", out var o) == true
            ? o?.ToString() : null;
        if (string.IsNullOrWhiteSpace(bot))
            return new UiPluginCredentialTestResult(false,
                "No Slack bot token saved for this user.", Supported: true);

        // Unlike GitHub and Jira, the Slack base URL comes from the user's credential dictionary
        // and not from plugin configuration. A missing or blank value falls back to the public
        // Slack API.
        var baseUrl = creds?.TryGetValue("apiBaseUrl", out var b) == true
            ? b?.ToString() : null;
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://slack.com/api";

        var http = _httpFactory.CreateClient("slack-cred-test");
        http.Timeout = TimeSpan.FromSeconds(10);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                baseUrl.TrimEnd('/') + "/auth.test");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bot);
            using var resp = await http.SendAsync(req, ct);
            // The body is read and parsed whatever the HTTP status is. A non-JSON body makes Parse
            // throw, and the catch reports it as a connection failure.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // Slack returns 200 even on auth failure; `ok` bool + `error`
            // string carry the truth.
            var root = doc.RootElement;
            // Only a literal JSON true counts as success. A missing "ok", false, or a string
            // "true" all take the rejection path, which shows "unknown" when there is no string
            // "error".
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            if (!ok)
            {
                var error = root.TryGetProperty("error", out var errEl)
                    && errEl.ValueKind == JsonValueKind.String
                    ? errEl.GetString() : "unknown";
                return new UiPluginCredentialTestResult(false,
                    $"Slack rejected the token: {error}.", Supported: true);
            }
            var team = root.TryGetProperty("team", out var tEl)
                     && tEl.ValueKind == JsonValueKind.String
                     ? tEl.GetString() : null;
            return new UiPluginCredentialTestResult(true,
                string.IsNullOrEmpty(team) ? "Authenticated." : $"Authenticated to {team}.",
                Supported: true);
        }
        catch (Exception ex)
        {
            return new UiPluginCredentialTestResult(false,
                $"Connection failed: {ex.Message}", Supported: true);
        }
    }

    private async Task<UiPluginCredentialTestResult> TestGoogleDriveAsync(
        ScopeContext scope, CancellationToken ct)
    {
        var creds = await _credentialResolver.GetAsync<Dictionary<string, object>>(
            scope, pluginName: "gdrive", ct);
        // The refresh token's presence only changes the wording of the failure messages. This
        // tester never refreshes a token itself, and it tests only the cached access token.
        var access = creds?.TryGetValue("accessToken", out var o) == true
            ? o?.ToString() : null;
        var hasRefresh = creds?.TryGetValue("refreshToken", out var r) == true
                      && !string.IsNullOrWhiteSpace(r?.ToString());
        // With no access token, no request is sent, and the message depends on whether a refresh
        // token is stored.
        if (string.IsNullOrWhiteSpace(access))
            return new UiPluginCredentialTestResult(false,
                hasRefresh
                    ? "No access token cached — it will be minted from the refresh token on next use."
                    : "Not connected — authorize Google Drive via OAuth.",
                Supported: true);

        var http = _httpFactory.CreateClient("gdrive-cred-test");
        http.Timeout = TimeSpan.FromSeconds(10);

        try
        {
            // The Drive endpoint is fixed and not configurable. The "fields=user" parameter limits
            // the response to the user object that the email parse reads.
            using var req = new HttpRequestMessage(HttpMethod.Get,
                "https://www.googleapis.com/drive/v3/about?fields=user");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var code = (int)resp.StatusCode;
                // A 401 is worded as an expired token. Whether it is also described as recoverable
                // depends on the saved refresh token checked earlier.
                var detail = code switch
                {
                    401 => hasRefresh
                        ? "Access token expired — it refreshes automatically on next use."
                        : "Access token expired and no refresh token saved — reconnect via OAuth.",
                    403 => "Token lacks the Drive scope (403).",
                    _ => $"Google returned {code}.",
                };
                return new UiPluginCredentialTestResult(false, detail, Supported: true);
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // The email is nested under "user". If either level is missing or not a string, the
            // test still succeeds with the generic message.
            var email = doc.RootElement.TryGetProperty("user", out var u)
                     && u.TryGetProperty("emailAddress", out var e)
                     && e.ValueKind == JsonValueKind.String
                      ? e.GetString() : null;
            return new UiPluginCredentialTestResult(true,
                string.IsNullOrEmpty(email) ? "Authenticated." : $"Authenticated as {email}.",
                Supported: true);
        }
        catch (Exception ex)
        {
            return new UiPluginCredentialTestResult(false,
                $"Connection failed: {ex.Message}", Supported: true);
        }
    }

    private async Task<UiPluginCredentialTestResult> TestLinearAsync(
        ScopeContext scope, CancellationToken ct)
    {
        var creds = await _credentialResolver.GetAsync<Dictionary<string, object>>(
            scope, pluginName: "linear", ct);
        var key = creds?.TryGetValue("apiKey", out var o) == true
            ? o?.ToString() : null;
        if (string.IsNullOrWhiteSpace(key))
            return new UiPluginCredentialTestResult(false,
                "No Linear API key saved for this user.", Supported: true);

        var http = _httpFactory.CreateClient("linear-cred-test");
        http.Timeout = TimeSpan.FromSeconds(10);

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://api.linear.app/graphql");
            // Linear's personal API key goes RAW in Authorization (NOT Bearer —
            // Bearer is reserved for OAuth-issued tokens).
            req.Headers.TryAddWithoutValidation("Authorization", key);
            // The GraphQL query asks for the viewer's id and name. Only the name is read back, for
            // the success message.
            req.Content = new StringContent("{\"query\":\"{ viewer { id name } }\"}",
                Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req, ct);
            // The body is read before the status check. Only 401 and 403 end early, and any other
            // status, including server errors, goes on to the JSON parse.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                 or System.Net.HttpStatusCode.Forbidden)
                return new UiPluginCredentialTestResult(false,
                    "Invalid Linear API key (Linear returned 401/403).", Supported: true);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Success is decided by the presence of a data.viewer object and not by the HTTP
            // status, because GraphQL errors can arrive in a body that still parses.
            if (root.TryGetProperty("data", out var data)
                && data.TryGetProperty("viewer", out var viewer)
                && viewer.ValueKind == JsonValueKind.Object)
            {
                var name = viewer.TryGetProperty("name", out var nm)
                         && nm.ValueKind == JsonValueKind.String
                    ? nm.GetString() : null;
                return new UiPluginCredentialTestResult(true,
                    string.IsNullOrEmpty(name) ? "Authenticated." : $"Authenticated as {name}.",
                    Supported: true);
            }
            // Only the first entry's "message" is shown. A missing, non-array or empty "errors"
            // value, or an entry with no string message, gives "unknown error".
            var msg = root.TryGetProperty("errors", out var errs)
                   && errs.ValueKind == JsonValueKind.Array
                   && errs.GetArrayLength() > 0
                      && errs[0].TryGetProperty("message", out var em)
                      && em.ValueKind == JsonValueKind.String
                    ? em.GetString() : "unknown error";
            return new UiPluginCredentialTestResult(false,
                $"Linear rejected the key: {msg}.", Supported: true);
        }
        catch (Exception ex)
        {
            return new UiPluginCredentialTestResult(false,
                $"Connection failed: {ex.Message}", Supported: true);
        }
    }
}
