/*
 * Decides from configuration which interfaces the host binds and whether two local guards are on.
 * It throws InvalidOperationException at startup for a value it cannot read, or for a combination
 * that would expose a single-principal identity. Unset values default by identity: a
 * single-principal identity gets loopback with both guards on, and any other identity gets every
 * interface with both guards off. For a single-principal identity, an explicit setting may only
 * confirm those defaults.
 */
using Microsoft.Extensions.Configuration;
using ValraVan.Identity.Abstractions;

namespace ValraVan.Hosting;

/// <summary>
/// Which interfaces the host binds and which local guards stay on, refusing combinations that would expose the single pinned principal.
/// </summary>
public static class SecurityPosture
{
    public const string BindKey = "Security:Bind";
    public const string Loopback = "loopback";
    public const string AnyInterface = "any";
    public const string LocalAccessGateKey = "Security:LocalAccessGate";
    public const string McpLoopbackGuardKey = "Security:McpLoopbackGuard";

    /// <summary>
    /// The configured bind, defaulting to loopback for a single-principal identity and to every interface otherwise.
    /// </summary>
    public static string BindFor(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var singlePrincipal = IdentityDriver.IsSinglePrincipal(configuration);
        var configured = configuration[BindKey];
        if (string.IsNullOrWhiteSpace(configured))
            return singlePrincipal ? Loopback : AnyInterface;

        // The value is trimmed and lower-cased, so " Loopback " is accepted as "loopback", while
        // the error message below still quotes the raw value.
        var bind = configured.Trim().ToLowerInvariant();
        if (bind is not (Loopback or AnyInterface))
            throw new InvalidOperationException(
                $"{BindKey} names '{configured}', which is not '{Loopback}' or '{AnyInterface}'. Refusing to start rather than guessing which interfaces to expose.");

        // Binding every interface is refused only for a single-principal identity; loopback is
        // allowed with any identity.
        if (bind == AnyInterface && singlePrincipal)
            throw new InvalidOperationException(
                "Security:Bind=any with Identity:Provider=singleprincipal would serve a pinned admin+tenant_admin principal to anyone who can reach the port, with no credential at all. Either bind 'loopback', or configure a real identity provider (Identity:Provider=keycloak).");

        return bind;
    }

    public static bool LocalAccessGateFor(IConfiguration configuration) =>
        Toggle(configuration, LocalAccessGateKey,
            "the local access gate is the only thing keeping ANOTHER LOCAL ACCOUNT on this machine from being served as the pinned admin+tenant_admin principal — a loopback bind stops other hosts, not other users");

    public static bool McpLoopbackGuardFor(IConfiguration configuration) =>
        Toggle(configuration, McpLoopbackGuardKey,
            "the /mcp endpoint holds the user's plugin access tokens and is deliberately EXEMPT from the local access gate so this guard can own it — switching it off opens it to every local caller rather than falling back to the gate");

    /// <summary>
    /// A boolean guard that defaults on for a single-principal identity and cannot be switched off there.
    /// </summary>
    private static bool Toggle(IConfiguration configuration, string key, string because)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        var singlePrincipal = IdentityDriver.IsSinglePrincipal(configuration);
        var configured = configuration[key];
        // Unset means on for a single-principal identity and off for any other identity.
        if (string.IsNullOrWhiteSpace(configured))
            return singlePrincipal;

        // bool.TryParse accepts only true or false, in any letter case, so "yes" or "1" throws
        // rather than being read as a toggle.
        if (!bool.TryParse(configured.Trim(), out var enabled))
            throw new InvalidOperationException(key + " names '" + configured + "', which is not true or false.");

        // Only switching a guard off is refused; "true" is accepted for any identity, so a host
        // that is not single-principal can still opt in.
        if (!enabled && singlePrincipal)
            throw new InvalidOperationException(
                $"{key}=false with Identity:Provider=singleprincipal is refused: {because}. Either leave it on, or configure a real identity provider (Identity:Provider=keycloak).");

        return enabled;
    }
}
