/*
 * Registers Keycloak-backed identity services and builds the ASP.NET Core authentication pipeline
 * from KeycloakOptions. The options are filled first, and OidcClientId decides the setup: left
 * blank, only JWT bearer is used; when set, a policy scheme is added that routes each request to
 * bearer or to an OIDC-backed cookie sign-in. Both setups add the same "Bearer" JWT handler. Its
 * OnTokenValidated event merges realm roles from the token and from an admin-API lookup cached per
 * subject. Development-only paths can inject an admin role or accept a shared bypass secret.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Keycloak.Infrastructure;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System.Text.Json;
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
namespace ValraVan.Identity.Keycloak;

public static class KeycloakBuilderExtensions
{
    /// <summary>
    /// Matched with StartsWithSegments, so "/ws" and "/ws/x" match but "/wsx" does not.
    /// </summary>
    private const string WebSocketPath = "/ws";
    private const string AccessTokenQueryKey = "access_token";
    private const string EventStreamPath = "/api/events/stream";

    /// <summary>
    /// Fills the options here, so the choice of scheme layout and the values captured by the
    /// handler lambdas come from this one run of configure.
    /// </summary>
    public static IdentityBuilder UseKeycloak(this IdentityBuilder builder, Action<KeycloakOptions> configure)
    {
        var options = new KeycloakOptions();
        configure(options);

        // IKeycloakAdminClient and the five role and user interfaces below it resolve to one
        // shared singleton instance.
        builder.Services.AddSingleton<IIdentityProvider, KeycloakIdentityProvider>();
        builder.Services.AddSingleton<KeycloakAdminTokenCache>();
        builder.Services.AddHttpClient("Keycloak");
        builder.Services.AddSingleton<IKeycloakConnectionFactory, KeycloakConnectionFactory>();
        builder.Services.AddMemoryCache();
        builder.Services.AddTransient<IClaimsTransformation, UpnClaimTransformation>();
        builder.Services.AddHttpClient<IOidcDiscovery, KeycloakOidcDiscovery>();
        builder.Services.AddTransient<IOAuthClientManager, KeycloakOAuthClientManager>();
        builder.Services.AddSingleton<IKeycloakAdminClient, KeycloakAdminClient>();
        builder.Services.AddSingleton<IKeycloakUserAttributes>(sp =>
            sp.GetRequiredService<IKeycloakAdminClient>());
        builder.Services.AddSingleton<IKeycloakUserLookup>(sp =>
            sp.GetRequiredService<IKeycloakAdminClient>());
        builder.Services.AddSingleton<IKeycloakUserProfile>(sp =>
            sp.GetRequiredService<IKeycloakAdminClient>());
        builder.Services.AddSingleton<IKeycloakUserRoles>(sp =>
            sp.GetRequiredService<IKeycloakAdminClient>());
        builder.Services.AddSingleton<IKeycloakUserAdmin>(sp =>
            sp.GetRequiredService<IKeycloakAdminClient>());

        // A null, empty or whitespace OidcClientId selects bearer-only; any other value adds the
        // policy, cookie and OIDC schemes.
        var authBuilder = string.IsNullOrWhiteSpace(options.OidcClientId)
            ? ConfigureJwtBearerOnly(builder.Services, options)
            : ConfigureWithOidcCookieAuth(builder.Services, options);

        ConfigureJwtBearer(authBuilder, options);

        // Also register the options so they can be consumed via the Options pattern
        builder.Services.Configure<KeycloakOptions>(configure);

        return builder;
    }

    private static AuthenticationBuilder ConfigureJwtBearerOnly(
        IServiceCollection services,
        KeycloakOptions options)
    {
        // The options parameter is not read; only the default scheme name is set.
        return services.AddAuthentication("Bearer");
    }

    private static AuthenticationBuilder ConfigureWithOidcCookieAuth(
        IServiceCollection services,
        KeycloakOptions options)
    {
        // The policy scheme handles default authentication and challenge and forwards each request
        // to "Bearer" or "Cookies" through the selector below.
        return services.AddAuthentication(authOptions =>
            {
                authOptions.DefaultScheme = "ValraVanPolicy";
                authOptions.DefaultChallengeScheme = "ValraVanPolicy";
            })
            .AddPolicyScheme("ValraVanPolicy", "ValraVan Smart Auth", policyOptions =>
            {
                // Checks run in order and the first match wins: Bearer header, WebSocket query
                // token, event stream with cookie, API-style path, and otherwise Cookies.
                policyOptions.ForwardDefaultSelector = context =>
                {
                    // Check Authorization header first — always trust explicit Bearer
                    var authHeader = context.Request.Headers["Authorization"].FirstOrDefault();
                    // Case-insensitive, so "bearer abc" also goes to the JWT handler.
                    if (authHeader?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        return "Bearer";
                    }

                    // Check for access_token query parameter (WebSocket fallback)
                    if (IsWebSocketWithQueryToken(context.Request))
                    {
                        return "Bearer";
                    }

                    // The UI's event stream is opened by the browser's EventSource, which can send
                    // only the sign-in cookie, so a request carrying it is read as a cookie sign-in.
                    if (context.Request.Path.StartsWithSegments(EventStreamPath) &&
                        context.Request.Cookies.ContainsKey(CookieAuthenticationDefaults.CookiePrefix + "Cookies"))
                    {
                        // Checked before the "/api" rule, so the stream avoids being sent to
                        // Bearer; the cookie name is the default that the "Cookies" scheme uses
                        // when no Cookie.Name is set.
                        return "Cookies";
                    }

                    // For API paths that don't have a Bearer token, forward to Bearer anyway.
                    // This ensures 401 responses instead of 302 redirects for API endpoints.
                    // API paths: /mcp (Model Context Protocol), /ws (WebSocket), /a2a (Agent-to-Agent),
                    // or any /api prefixed paths, or .well-known discovery.
                    if (context.Request.Path.StartsWithSegments("/mcp") ||
                        context.Request.Path.StartsWithSegments(WebSocketPath) ||
                        context.Request.Path.StartsWithSegments("/a2a") ||
                        context.Request.Path.StartsWithSegments("/api") ||
                        context.Request.Path.StartsWithSegments("/.well-known"))
                    {
                        // For example "/api/sessions" without a Bearer header reaches the JWT
                        // handler, which challenges with 401 instead of the cookie scheme's
                        // redirect to /auth/login.
                        return "Bearer";
                    }

                    // Fall back to Cookies for UI paths (redirects to OIDC login)
                    return "Cookies";
                };
            })
            .AddCookie("Cookies", cookieOptions =>
            {
                cookieOptions.LoginPath = "/auth/login";
                cookieOptions.LogoutPath = "/auth/logout";
                // With sliding expiration the eight-hour lifetime renews on requests made after
                // about half of it has passed.
                cookieOptions.ExpireTimeSpan = TimeSpan.FromHours(8);
                cookieOptions.SlidingExpiration = true;
                cookieOptions.Cookie.SameSite = SameSiteMode.Lax;
                cookieOptions.Cookie.HttpOnly = true;
                // SameAsRequest lets the cookie be issued over plain HTTP; Always marks it Secure.
                cookieOptions.Cookie.SecurePolicy = options.AllowInsecureCookies
                    ? CookieSecurePolicy.SameAsRequest
                    : CookieSecurePolicy.Always;
            })
            .AddOpenIdConnect("OpenIdConnect", oidcOptions =>
            {
                oidcOptions.Authority = options.Authority;
                oidcOptions.ClientId = options.OidcClientId!;
                oidcOptions.ResponseType = "code";
                // Authorization code flow with PKCE; the tokens are kept in the cookie's
                // authentication properties because SaveTokens is on.
                oidcOptions.UsePkce = true;
                oidcOptions.SaveTokens = true;
                oidcOptions.GetClaimsFromUserInfoEndpoint = true;
                oidcOptions.RequireHttpsMetadata = !options.AllowHttpMetadata;
                // Without a secret the code is exchanged with PKCE alone.
                if (!string.IsNullOrWhiteSpace(options.OidcClientSecret))
                {
                    oidcOptions.ClientSecret = options.OidcClientSecret;
                }
                // Clear drops the library's default scopes so exactly these four are requested.
                oidcOptions.Scope.Clear();
                oidcOptions.Scope.Add("openid");
                oidcOptions.Scope.Add("profile");
                oidcOptions.Scope.Add("email");
                oidcOptions.Scope.Add("roles");

                // Map Keycloak realm_access.roles to role claims
                oidcOptions.ClaimActions.MapJsonSubKey(
                    System.Security.Claims.ClaimTypes.Role,
                    "realm_access",
                    "roles");

                // Persist authenticated identity to cookie scheme
                oidcOptions.SignInScheme = "Cookies";

                // When running behind a reverse proxy on a different origin, explicitly set the
                // outbound redirect URIs to the public hostname so Keycloak redirects to the
                // correct external URL instead of the internal Docker hostname.
                var publicBase = string.IsNullOrWhiteSpace(options.OidcPublicBaseUrl)
                    ? null
                    : options.OidcPublicBaseUrl.TrimEnd('/');
                // Created only if absent, so the handlers below attach to a single events object.
                oidcOptions.Events ??= new OpenIdConnectEvents();
                oidcOptions.Events.OnRedirectToIdentityProvider = context =>
                {
                    // A caller can put a login_hint in the challenge's
                    // AuthenticationProperties.Items to prefill the Keycloak login form; blank
                    // values are ignored.
                    if (context.Properties.Items.TryGetValue("login_hint", out var hint) &&
                        !string.IsNullOrWhiteSpace(hint))
                    {
                        context.ProtocolMessage.LoginHint = hint;
                    }

                    if (publicBase is not null)
                    {
                        // With OidcPublicBaseUrl "X/", the trimmed base joins to CallbackPath as
                        // "X/signin-oidc" under the default path, with no double slash.
                        context.ProtocolMessage.RedirectUri = $"{publicBase}{oidcOptions.CallbackPath}";
                    }

                    return Task.CompletedTask;
                };
                if (publicBase is not null)
                {
                    // Set only with a public base; otherwise the post-logout redirect is left to
                    // the library defaults.
                    oidcOptions.Events.OnRedirectToIdentityProviderForSignOut = context =>
                    {
                        context.ProtocolMessage.PostLogoutRedirectUri = $"{publicBase}/";
                        return Task.CompletedTask;
                    };
                }

                if (options.AllowSelfSignedCertificates)
                {
                    // SECURITY: DangerousAcceptAnyServerCertificateValidator is meant for
                    // local-dev self-signed certs only. Blocked outside Development.
                    if (!string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                            "Development", StringComparison.OrdinalIgnoreCase))
                    {
                        // This lambda runs when the OIDC options are first built, so the exception
                        // surfaces on first use of the scheme rather than inside UseKeycloak.
                        throw new InvalidOperationException(
                            "Keycloak:AllowSelfSignedCertificates is not permitted outside Development environments.");
                    }

                    // The handler serves the backchannel calls for metadata, token and userinfo
                    // requests and accepts any server certificate.
                    oidcOptions.BackchannelHttpHandler = new HttpClientHandler
                    {
                        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                    };
                }

                // DEV ONLY: inject admin role so role-guarded API endpoints are accessible
                // in the local dev login flow. Has no effect outside Development.
                if (string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                        "Development", StringComparison.OrdinalIgnoreCase))
                {
                    // Captured before reassignment so any handler already present still runs
                    // before the dev claims are added.
                    var existingOnTokenValidated = oidcOptions.Events?.OnTokenValidated;
                    oidcOptions.Events ??= new OpenIdConnectEvents();
                    oidcOptions.Events.OnTokenValidated = async context =>
                    {
                        if (existingOnTokenValidated != null)
                        {
                            await existingOnTokenValidated(context).ConfigureAwait(false);
                        }

                        if (context.Principal?.Identity is ClaimsIdentity identity)
                        {
                            // Adds the role only when missing, so repeated sign-ins do not stack
                            // duplicate admin role claims.
                            if (!context.Principal.IsInRole("admin"))
                            {
                                identity.AddClaim(new Claim(System.Security.Claims.ClaimTypes.Role, "admin"));
                            }
                            // Runs after the role is ensured, so tenant_admin is always present in
                            // this path.
                            EnsureAdminClaim(identity);
                            // Matches on both type and value; a tenant_id claim with another value
                            // stays, and the identity then carries both.
                            if (!context.Principal.HasClaim("tenant_id", options.DevBypassTenantId))
                            {
                                identity.AddClaim(new Claim("tenant_id", options.DevBypassTenantId));
                            }
                        }
                    };
                }
            });
    }

    /// <summary>
    /// Adds the "Bearer" JWT handler with its validation, token-source and challenge events; it is
    /// shared by both scheme layouts.
    /// </summary>
    private static void ConfigureJwtBearer(AuthenticationBuilder authBuilder, KeycloakOptions options)
    {
        authBuilder.AddJwtBearer("Bearer", jwtOptions =>
        {
            jwtOptions.Authority = options.Authority;
            jwtOptions.Audience = options.Audience;
            jwtOptions.RequireHttpsMetadata = !options.AllowHttpMetadata;

            // The primary Audience always heads the list; ValidAudiences entries are only appended
            // when the array is non-empty.
            var validAudiences = new List<string> { options.Audience };
            if (options.ValidAudiences is { Length: > 0 })
            {
                validAudiences.AddRange(options.ValidAudiences);
            }

            // Issuer, lifetime and signing key are always validated, audience only unless
            // disabled; the 30-second skew narrows the library's default of five minutes.
            jwtOptions.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = !options.DisableAudienceValidation,
                ValidAudiences = validAudiences,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ClockSkew = TimeSpan.FromSeconds(30),
                NameClaimType = "preferred_username",
                RoleClaimType = ClaimTypes.Role,
            };

            if (options.AllowSelfSignedCertificates)
            {
                // SECURITY: DangerousAcceptAnyServerCertificateValidator is meant for
                // local-dev self-signed certs only. Blocked outside Development.
                if (!string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                        "Development", StringComparison.OrdinalIgnoreCase))
                {
                    // Thrown when the JWT options are first built, the same rule as the OIDC
                    // backchannel.
                    throw new InvalidOperationException(
                        "Keycloak:AllowSelfSignedCertificates is not permitted outside Development environments.");
                }

                jwtOptions.BackchannelHttpHandler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                };
            }

            var isDevelopmentEnv = string.Equals(
                Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                "Development",
                StringComparison.OrdinalIgnoreCase);
            // Outside Development the secret is null, so the bypass branch in OnMessageReceived
            // never runs whatever is configured.
            var devBypassSecret = isDevelopmentEnv ? options.DevBypassSecret : null;
            var devBypassTenantId = options.DevBypassTenantId;

            // Replaces the whole events object; OnChallenge is attached to this same instance
            // after it.
            jwtOptions.Events = new JwtBearerEvents
            {
                OnTokenValidated = async context =>
                {
                    // Identities that are not ClaimsIdentity get no role enrichment.
                    if (context.Principal?.Identity is not ClaimsIdentity identity) return;
                    var services = context.HttpContext.RequestServices;
                    // Services come from the request scope with GetService, so a missing cache,
                    // role source or logger yields null and EnrichRolesAsync handles it.
                    await EnrichRolesAsync(
                        identity,
                        services.GetService<IMemoryCache>(),
                        services.GetService<IKeycloakUserRoles>(),
                        services.GetService<ILoggerFactory>()?.CreateLogger("KeycloakRoleEnricher"),
                        context.HttpContext.RequestAborted).ConfigureAwait(false);
                },
                OnMessageReceived = context =>
                {
                    if (IsWebSocketWithQueryToken(context.Request))
                    {
                        // Only for /ws requests carrying access_token; other paths still read the
                        // Authorization header as usual.
                        context.Token = context.Request.Query[AccessTokenQueryKey];
                    }
                    if (!string.IsNullOrEmpty(devBypassSecret))
                    {
                        var authHeader = context.Request.Headers["Authorization"].FirstOrDefault();
                        // Substring(7) drops "Bearer "; with no such header it falls back to the
                        // WebSocket query token set above, or null.
                        var bearerToken = authHeader?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true
                            ? authHeader.Substring(7)
                            : context.Token;
                        // A match means the raw bearer string equals the secret, so no JWT parsing
                        // takes place.
                        if (!string.IsNullOrEmpty(bearerToken) && ConstantTimeEquals(bearerToken, devBypassSecret))
                        {
                            var claims = new[]
                            {
                                new Claim(ClaimTypes.NameIdentifier, "dev-bridge-user"),
                                new Claim("sub", "dev-bridge-user"),
                                new Claim("preferred_username", "dev-bridge-user"),
                                new Claim(ClaimTypes.Name, "dev-bridge-user"),
                                new Claim("tenant_id", devBypassTenantId),
                                new Claim("azp", "valravan-bridge"),
                            };
                            // The bypass identity carries no role claims; callers see only these
                            // fixed name, tenant and azp values.
                            context.Principal = new ClaimsPrincipal(new ClaimsIdentity(claims, "DevBypass"));
                            // Success ends the handler before token validation, so
                            // OnTokenValidated and role enrichment are skipped for this principal.
                            context.Success();
                            return Task.CompletedTask;
                        }
                    }

                    return Task.CompletedTask;
                },
            };

            jwtOptions.Events.OnChallenge = context =>
            {
                // Only add custom WWW-Authenticate for OAuth 2.1 discovery paths.
                // Standard API endpoints (like /api/sessions) use default Bearer auth.
                if (context.Request.Path.StartsWithSegments("/mcp"))
                {
                    var authority = $"{context.Request.Scheme}://{context.Request.Host}/.well-known/oauth-protected-resource";
                    context.Response.Headers.Remove("WWW-Authenticate");
                    context.Response.Headers["WWW-Authenticate"] = $"Bearer resource_metadata=\"{authority}\"";
                    // HandleResponse stops the default challenge from writing its own header,
                    // leaving this 401 and header as the response.
                    context.HandleResponse();
                    context.Response.StatusCode = 401;
                }
                return Task.CompletedTask;
            };
        });
    }

    /// <summary>
    /// Configuration-bound overload; the default section name is "Keycloak".
    /// </summary>
    public static IdentityBuilder UseKeycloak(this IdentityBuilder builder, string sectionName = "Keycloak")
    {
        return UseKeycloak(builder, options =>
        {
            // Bound once immediately through the other overload and again by the options pattern,
            // both from the same section.
            builder.Configuration.GetSection(sectionName).Bind(options);
        });
    }

    /// <summary>
    /// True only on the WebSocket path with an access_token key present; an empty value still
    /// counts as present.
    /// </summary>
    private static bool IsWebSocketWithQueryToken(HttpRequest request)
    {
        return request.Path.StartsWithSegments(WebSocketPath) &&
               request.Query.ContainsKey(AccessTokenQueryKey);
    }

    /// <summary>
    /// Compares the bypass token to the secret in time that does not depend on where they first
    /// differ.
    /// </summary>
    private static bool ConstantTimeEquals(string candidate, string secret)
    {
        // SHA256 first so CryptographicOperations.FixedTimeEquals gets equal spans regardless of input lengths.
        var candidateHash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(candidate));
        var secretHash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(secret));
        // Both hashes are 32 bytes, so FixedTimeEquals compares equal lengths; different inputs
        // hashing alike is not considered.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(candidateHash, secretHash);
    }

    /// <summary>
    /// Adds role claims from the token's realm_access JSON and from the admin API, then sets
    /// tenant_admin; role claims already held are skipped, so repeated calls on one identity add no
    /// duplicates.
    /// </summary>
    internal static async Task EnrichRolesAsync(
        ClaimsIdentity identity,
        IMemoryCache? cache,
        IKeycloakUserRoles? admin,
        ILogger? logger,
        CancellationToken ct)
    {
        // 1) Read realm_access claims (Keycloak-declared roles).
        var realmAccess = identity.FindFirst("realm_access");
        // Only the first realm_access claim is read.
        if (realmAccess is not null)
        {
            try
            {
                // Bad JSON, a non-array roles value or a non-string entry throws and is caught
                // below; roles added before the failing entry are kept.
                using var doc = JsonDocument.Parse(realmAccess.Value);
                if (doc.RootElement.TryGetProperty("roles", out var roles))
                {
                    foreach (var role in roles.EnumerateArray())
                    {
                        var val = role.GetString();
                        if (!string.IsNullOrEmpty(val) &&
                            !identity.HasClaim(ClaimTypes.Role, val))
                        {
                            identity.AddClaim(new Claim(ClaimTypes.Role, val));
                        }
                    }
                }
            }
            catch
            {
                // Swallow — other role sources (admin API fetch etc.) still get a chance.
            }
        }

        // 2) Resolve sub: mapped NameIdentifier first, then the raw "sub" claim.
        var sub = identity.FindFirst(ClaimTypes.NameIdentifier)?.Value
                  ?? identity.FindFirst("sub")?.Value;

        // Without a subject the admin lookup and the tenant_admin step are both skipped.
        if (string.IsNullOrEmpty(sub)) return;
        // Also returns before EnsureAdminClaim, so realm_access roles alone do not yield
        // tenant_admin here.
        if (cache is null || admin is null) return;

        // 3) Realm roles from the Admin API, cached per sub for five minutes.
        var cacheKey = $"role-enrich:{sub}";
        // The cache stores the Task itself, so requests for the same sub within five minutes await
        // one fetch instead of calling the admin API again.
        var fetchTask = cache.GetOrCreate(cacheKey, entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5);
            // The cached task carries the cancellation token of the request that created it.
            return FetchRolesAsync(admin, sub, logger, ct);
        })!;

        IReadOnlyList<string> fetchedRoles;
        try
        {
            fetchedRoles = await fetchTask.ConfigureAwait(false);
        }
        catch
        {
            // A faulted or cancelled task is evicted so the next request for this sub fetches anew
            // instead of rethrowing the cached failure.
            cache.Remove(cacheKey);
            return;
        }

        // Fetched roles add to those from the token; blanks are skipped.
        foreach (var role in fetchedRoles)
        {
            if (!string.IsNullOrEmpty(role) &&
                !identity.HasClaim(ClaimTypes.Role, role))
            {
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            }
        }

        // 4) Application admin bit, kept as a separate claim type (`tenant_admin`).
        EnsureAdminClaim(identity);
    }

    /// <summary>
    /// Idempotent: adds tenant_admin "true" only for an admin role holder that lacks it.
    /// </summary>
    internal static void EnsureAdminClaim(ClaimsIdentity identity)
    {
        if (identity.HasClaim(ClaimTypes.Role, "admin") && !identity.HasClaim("tenant_admin", "true"))
        {
            identity.AddClaim(new Claim("tenant_admin", "true"));
        }
    }

    /// <summary>
    /// Logs the outcome of the admin API call; the result or exception flows to the cached task in
    /// EnrichRolesAsync.
    /// </summary>
    private static async Task<IReadOnlyList<string>> FetchRolesAsync(
        IKeycloakUserRoles admin,
        string sub,
        ILogger? logger,
        CancellationToken ct)
    {
        try
        {
            var rolesList = await admin.GetUserRealmRolesAsync(sub, ct).ConfigureAwait(false);
            logger?.LogInformation(
                "Role enrichment fetched {Count} role(s) for sub={Sub} from admin API",
                rolesList.Count, sub);
            return rolesList;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Role enrichment failed for sub={Sub}", sub);
            // Rethrows so the cached task faults and EnrichRolesAsync evicts it.
            throw;
        }
    }
}
