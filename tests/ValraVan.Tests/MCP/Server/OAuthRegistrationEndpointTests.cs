/*
 * Hosts the MCP OAuth endpoints on an in-memory test server and posts one registration request per
 * test, while FakeClientManager records what it receives. The default tenant comes only from
 * configuration, so leaving it unset gives the no-tenant case. The manager can be made to throw or
 * to report an existing client. Together these cover the 200, 400 and 409 replies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Identity.Abstractions;
using ValraVan.Infrastructure.MultiTenant;
using ValraVan.MCP.Server.Endpoints;

namespace ValraVan.Tests.MCP.Server;

/// <summary>POST /mcp/oauth/register: the RFC 7591 dynamic client registration endpoint.</summary>
public sealed class OAuthRegistrationEndpointTests
{
    /// <summary>
    /// Each call builds and starts a new app, so tests share no state. The app is disposed on
    /// return, after the body has been read.
    /// </summary>
    private static async Task<(HttpResponseMessage Response, JsonElement Body, FakeClientManager Manager)> RegisterAsync(
        string? defaultTenant, bool managerFails = false, bool registered = false)
    {
        var manager = new FakeClientManager(managerFails, registered);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Without this key no tenant resolves, and the endpoint is expected to answer
        // tenant_required.
        if (defaultTenant is not null) builder.Configuration["MultiTenancy:DefaultTenantId"] = defaultTenant;
        builder.Services.AddAuthorization();
        builder.Services.AddSingleton<IOAuthClientManager>(manager);
        builder.Services.AddSingleton<ITenantContext, TenantContextAccessor>();
        await using var app = builder.Build();
        app.MapMcpOAuthEndpoints();
        await app.StartAsync();

        var response = await app.GetTestClient().PostAsJsonAsync("/mcp/oauth/register",
            new { redirect_uris = new[] { "http://localhost:33418/callback" } });
        // Clone detaches the root element from the JsonDocument so it stays usable after this
        // method returns.
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
        return (response, body, manager);
    }

    [Fact]
    public async Task Registers_a_client_for_the_default_tenant_and_answers_in_rfc7591_names()
    {
        var (response, body, manager) = await RegisterAsync("acme");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The configured tenant and the posted redirect URI must reach EnsureClientRegisteredAsync
        // unchanged.
        Assert.Equal(("acme", "http://localhost:33418/callback"), (manager.Tenant, manager.RedirectUris!.Single()));
        // The reply uses snake_case field names, and client_id is the manager's "client-" prefix
        // plus the tenant.
        Assert.Equal("client-acme", body.GetProperty("client_id").GetString());
        Assert.Equal("http://localhost:33418/callback", body.GetProperty("redirect_uris")[0].GetString());
        Assert.Equal("client_secret_basic", body.GetProperty("token_endpoint_auth_method").GetString());
    }

    [Theory]
    [InlineData(null, false, "tenant_required")]
    [InlineData("acme", true, "registration_failed")]
    public async Task Refuses_with_400_when_no_tenant_resolves_or_registration_fails(string? defaultTenant, bool managerFails, string error)
    {
        // A null tenant gives tenant_required and a throwing manager gives registration_failed;
        // both come back as 400.
        var (response, body, _) = await RegisterAsync(defaultTenant, managerFails);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(error, body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Refuses_an_anonymous_caller_the_credentials_of_an_already_registered_client()
    {
        var (response, body, manager) = await RegisterAsync("acme", registered: true);

        // When GetClientAsync already returns a client, the anonymous request gets 409 with no
        // client_secret in the body.
        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal("client_already_registered", body.GetProperty("error").GetString());
        Assert.False(body.TryGetProperty("client_secret", out _));
        // Tenant staying null shows that EnsureClientRegisteredAsync was never called.
        Assert.Null(manager.Tenant);
    }

    private sealed class FakeClientManager(bool fails, bool registered) : IOAuthClientManager
    {
        public string? Tenant { get; private set; }
        public string[]? RedirectUris { get; private set; }

        public Task<OAuthClient> EnsureClientRegisteredAsync(string tenantId, string[] redirectUris, CancellationToken cancellationToken = default)
        {
            // The throw comes before the assignment, so Tenant and RedirectUris stay null when
            // fails is set.
            if (fails) throw new InvalidOperationException("provider refused");
            (Tenant, RedirectUris) = (tenantId, redirectUris);
            return Task.FromResult(new OAuthClient { ClientId = "client-" + tenantId, ClientSecret = "s", RedirectUris = redirectUris });
        }

        /// <summary>
        /// registered alone decides whether a client exists, whatever the tenant.
        /// </summary>
        public Task<OAuthClient?> GetClientAsync(string tenantId, CancellationToken cancellationToken = default) =>
            Task.FromResult(registered ? new OAuthClient { ClientId = "client-" + tenantId, ClientSecret = "s" } : null);
        public Task RevokeClientAsync(string tenantId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
