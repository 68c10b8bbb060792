/*
 * Contract that takes a FocusAttachmentQueryRequest and asynchronously returns a
 * FocusAttachmentQueryResponse wrapped in a Result, with optional cancellation.
 */
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Application.Abstractions.Handlers;

public interface IFocusAttachmentQueryHandler
{
    Task<Result<FocusAttachmentQueryResponse>> HandleAsync(FocusAttachmentQueryRequest request, CancellationToken cancellationToken = default);
}
