/*
 * Contract that takes an EmbedRequest and asynchronously returns an EmbedResponse wrapped in a
 * Result.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IEmbedCommandHandler
{
    Task<Result<EmbedResponse>> HandleAsync(EmbedRequest request, CancellationToken cancellationToken = default);
}
