/*
 * Builds the Keycloak identity services through UseKeycloak, then overrides the primary handler of
 * the named "Keycloak" HTTP client with Recorder. Every outgoing request is therefore logged into
 * Sent and answered in process. Requests to the master realm's token endpoint always get the admin
 * token "adm-tok" with a 300-second lifetime. All other requests go to Respond, which tests
 * replace before the first call.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Identity.Abstractions;
using ValraVan.Identity.Keycloak;

namespace ValraVan.Tests.Identity;

/// <summary>One request as the admin client sent it.</summary>
internal sealed record SentRequest(HttpMethod Method, string Url, string? Bearer, string? Body);

/// <summary>
/// The Keycloak identity stack as <c>UseKeycloak</c> wires it, with the "Keycloak" HTTP client's
/// primary handler replaced by one that records each request and answers from <see cref="Respond"/>.
/// </summary>
internal sealed class KeycloakTestHost : IDisposable
{
    public const string Base = "https://kc.test";
    public List<SentRequest> Sent { get; } = [];
    /// <summary>
    /// The default answer is 200 with an empty JSON array.
    /// </summary>
    public Func<HttpMethod, string, (HttpStatusCode, string)> Respond { get; set; } = (_, _) => (HttpStatusCode.OK, "[]");
    public ServiceProvider Services { get; }

    public KeycloakTestHost()
    {
        var services = new ServiceCollection().AddLogging();
        new IdentityBuilder(services, new ConfigurationBuilder().Build()).UseKeycloak(o =>
        {
            o.Authority = $"{Base}/realms/acme";
            o.Audience = "valravan-api";
            o.AdminUser = "root";
            o.AdminPassword = "pw";
        });
        // Registered after UseKeycloak, so this primary handler takes the place of any handler
        // configured earlier for the same client name.
        services.AddHttpClient("Keycloak").ConfigurePrimaryHttpMessageHandler(() => new Recorder(this));
        Services = services.BuildServiceProvider();
    }

    public IKeycloakAdminClient Admin => Services.GetRequiredService<IKeycloakAdminClient>();

    /// <summary>The admin API requests, without the token fetches.</summary>
    public List<SentRequest> AdminCalls => Sent.Where(r => !r.Url.Contains("/protocol/openid-connect/token")).ToList();

    public void Dispose() => Services.Dispose();

    private sealed class Recorder(KeycloakTestHost host) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Reads the body as text so tests can parse the JSON payloads; it is null when the
            // request has no content.
            var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
            var url = request.RequestUri!.AbsoluteUri;
            // Locked because the client may send requests concurrently.
            lock (host.Sent)
                host.Sent.Add(new SentRequest(request.Method, url, request.Headers.Authorization?.Parameter, body));
            var (status, json) = url.EndsWith("/realms/master/protocol/openid-connect/token")
                ? (HttpStatusCode.OK, """{"access_token":"adm-tok","expires_in":300}""")
                : host.Respond(request.Method, url);
            return new HttpResponseMessage(status) { Content = new StringContent(json) };
        }
    }
}
