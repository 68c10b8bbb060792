using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Identity.Abstractions;

namespace ValraVan.Identity.Standalone;

/// <summary>
/// Standalone mode: one principal, one seat, everything local. <see cref="UseSinglePrincipal"/>
/// registers a full identity stack from the Standalone:Principal config section.
/// </summary>
public static class StandaloneIdentityBuilderExtensions
{
    /// <summary>Authentication scheme name for the standalone principal (a fixture around
    /// <see cref="StandalonePrincipalFactory"/> — not a token format or login flow).</summary>
    public const string SchemeName = "Standalone";

    /// <summary>
    /// Pin a single local identity: Standalone:Principal config overrides the options,
    /// which override the defaults. Roles (optional list under Principal:Roles), when present,
    /// replace <see cref="StandalonePrincipalOptions.Roles"/> before the scheme is wired.
    /// </summary>
    public static IdentityBuilder UseSinglePrincipal(this IdentityBuilder builder,
        Action<StandalonePrincipalOptions>? configure = null)
    {
        // Options start from the class defaults, then the callback, then config below, so a config
        // value always wins over both.
        var opts = new StandalonePrincipalOptions();
        configure?.Invoke(opts);

        var cfg = builder.Configuration.GetSection("Standalone:Principal");
        // Trimmed turns blank config into null, so an empty or whitespace entry keeps the earlier
        // value instead of clearing it.
        opts.UserId = Trimmed(cfg["UserId"]) ?? opts.UserId;
        opts.TenantId = Trimmed(cfg["TenantId"]) ?? opts.TenantId;
        opts.Email = Trimmed(cfg["Email"]) ?? opts.Email;
        opts.DisplayName = Trimmed(cfg["DisplayName"]) ?? opts.DisplayName;
        opts.ClientId = Trimmed(cfg["ClientId"]) ?? opts.ClientId;

        // Blank role entries are dropped; if every entry is blank the configured list counts as
        // absent and callback roles survive.
        var roles = cfg.GetSection("Roles").GetChildren().Select(c => Trimmed(c.Value)).Where(v => v != null).ToList();
        if (roles.Count > 0)
        {
            // Configured roles replace the callback's list rather than extend it; the admin role
            // is still added later by EffectiveRoles.
            opts.Roles.Clear();
            foreach (var r in roles)
                opts.Roles.Add(r!);
        }

        // This one instance is shared by the provider, the directory and the handler, so all of
        // them see the same principal.
        builder.Services.AddSingleton(opts);

        // Identity contracts — the same IIdentityProvider consumers already inject, plus the
        // user directory backing every Keycloak admin contract, so no Keycloak is needed.
        builder.Services.AddSingleton<IIdentityProvider, StandaloneIdentityProvider>();
        // Registered once as itself and forwarded for each interface, so every contract resolves
        // the same directory and its attribute cache.
        builder.Services.AddSingleton<StandaloneUserDirectory>();
        builder.Services.AddSingleton<IKeycloakAdminClient>(sp => sp.GetRequiredService<StandaloneUserDirectory>());
        builder.Services.AddSingleton<IKeycloakUserAttributes>(sp => sp.GetRequiredService<StandaloneUserDirectory>());
        builder.Services.AddSingleton<IKeycloakUserLookup>(sp => sp.GetRequiredService<StandaloneUserDirectory>());
        builder.Services.AddSingleton<IKeycloakUserProfile>(sp => sp.GetRequiredService<StandaloneUserDirectory>());
        builder.Services.AddSingleton<IKeycloakUserRoles>(sp => sp.GetRequiredService<StandaloneUserDirectory>());
        builder.Services.AddSingleton<IKeycloakUserAdmin>(sp => sp.GetRequiredService<StandaloneUserDirectory>());
        builder.Services.AddSingleton<IOidcDiscovery, StandaloneOidcDiscovery>();

        // Authenticates every request as the fixed local principal.
        builder.Services.AddAuthentication(SchemeName)
            .AddScheme<AuthenticationSchemeOptions, StandalonePrincipalAuthenticationHandler>(SchemeName, _ => { });

        return builder;
    }

    /// <summary>
    /// Example: "  ada  " becomes "ada"; "   " and null both become null.
    /// </summary>
    private static string? Trimmed(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
