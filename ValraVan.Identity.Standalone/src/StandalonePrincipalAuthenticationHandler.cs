/*
 * Authenticates each request without reading headers, cookies or tokens: the handler builds a
 * principal from the pinned options and always reports success, so every caller is signed in as
 * the same local user.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Identity.Standalone;

/// <summary>
/// Authenticates every request as <see cref="StandalonePrincipalOptions"/>.
/// The fixture around <see cref="StandalonePrincipalFactory"/> — no token is read.
/// </summary>
public sealed class StandalonePrincipalAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly StandalonePrincipalOptions _pinned;

    public StandalonePrincipalAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder,
        StandalonePrincipalOptions pinned)
        : base(options, logger, encoder)
    {
        _pinned = pinned;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var principal = StandalonePrincipalFactory.Create(_pinned);
        // The ticket carries the scheme's registered name, which is "Standalone" when wired
        // through UseSinglePrincipal.
        var ticket = new AuthenticationTicket(principal, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
