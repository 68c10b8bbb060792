using ValraVan.Infrastructure.Federation;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server implementation of <see cref="IUiFederationNegotiationService"/> — forwards to the
/// host's <see cref="IFederationNegotiation"/>.
/// </summary>
public sealed class ServerFederationNegotiationService : IUiFederationNegotiationService
{
    private readonly IFederationNegotiation _negotiation;

    public ServerFederationNegotiationService(IFederationNegotiation negotiation)
        => _negotiation = negotiation;

    /// <summary>
    /// Passes the contract id and cancellation token straight to the host and returns its result
    /// string unchanged.
    /// </summary>
    public Task<string> AcceptAsync(string contractId, CancellationToken ct = default)
        => _negotiation.AcceptAsync(contractId, ct);
}
