/*
 * A single operation: accepts a federation contract by its id and returns a string result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.UI.Abstractions.Services;

public interface IUiFederationNegotiationService
{
    /// <summary>Accepts a federation contract.</summary>
    Task<string> AcceptAsync(string contractId, CancellationToken ct = default);
}
