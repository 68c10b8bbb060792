using System.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Points the relay client at whatever address the instance is currently joined to.
/// </summary>
/// <remarks>
/// Release thirteen. The client used to bind an endpoint from configuration at
/// composition time, which turned "join a server" into "join a server and then edit
/// a file". The relay pipe now follows the membership: written when the key is
/// signed, cleared when the join is left.
///
/// The base-address setter still includes a path segment and the paths passed to it
/// do not begin with a slash, because an address ending in slash is the precondition
/// for the .NET resolution this code is written against.
/// </remarks>
public sealed class RelayEndpointHandler : DelegatingHandler
{
    /// <summary>A syntactically valid, unused address, handed to the client at construction.</summary>
    public static readonly Uri Placeholder = new("http://relay.invalid/");

    private readonly IOptionsMonitor<RelayOptions> _options;

    public RelayEndpointHandler(
        IOptionsMonitor<RelayOptions> options)
    {
        _options = options;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Read on every request, so joining or leaving takes effect on the next call without
        // rebuilding the client.
        var opts = _options.CurrentValue;
        if (!opts.IsConfigured)
        {
            throw new InvalidOperationException(
                "This instance is not joined to a server, so there is no relay "
                + "to reach. Join one from the Connect panel; nothing needs to be "
                + "configured by hand.");
        }

        // A base without a trailing slash would lose its last segment during resolution, dropping
        // any path the relay lives under.
        var baseUrl = new Uri(opts.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute);

        // An absolute URI here was resolved against the placeholder, so only its path and query
        // are kept. The leading slash is trimmed so the path stays relative to the base.
        var path = request.RequestUri is null
            ? string.Empty
            : (request.RequestUri.IsAbsoluteUri
                    ? request.RequestUri.PathAndQuery
                    : request.RequestUri.OriginalString)
                .TrimStart('/');

        request.RequestUri = new Uri(baseUrl, path);

        // A blank secret sends no Authorization header rather than an empty Bearer value.
        request.Headers.Authorization = string.IsNullOrWhiteSpace(opts.BearerSecret)
            ? null
            : new AuthenticationHeaderValue("Bearer", opts.BearerSecret);

        return base.SendAsync(request, cancellationToken);
    }
}
