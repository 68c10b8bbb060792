/*
 * Contract for an agent backend keyed by a string id: it executes a request using a supplied tool
 * bridge and reports whether it is available.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Abstractions;

public interface IAgentProvider
{
    string ProviderId { get; }

    Task<AgentExecutionResult> ExecuteAsync(
        AgentExecutionRequest request,
        IAgentToolBridge toolBridge,
        CancellationToken cancellationToken = default);

    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
