using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using ValraVan.Identity.Standalone;

namespace ValraVan.Tests.MCP.Commands;

/// <summary>The MCP caller as the tools see it: the request principal and the standalone identity provider.</summary>
internal static class McpCaller
{
    public static readonly StandaloneIdentityProvider Identity = new(new StandalonePrincipalOptions());

    /// <summary>An accessor whose user carries the given tenant and subject; a null tenant leaves the claim out, and <paramref name="signedIn"/> false makes the user anonymous.</summary>
    public static IHttpContextAccessor Http(string? tenant = "t1", string user = "u1", bool signedIn = true)
    {
        var claims = new List<Claim> { new("sub", user) };
        if (tenant is not null) claims.Add(new("tenant_id", tenant));
        return new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, signedIn ? "mcp" : null)) },
        };
    }
}
