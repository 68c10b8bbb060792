/*
 * Finds the owning user of an inbox document. Only refs of type "inbox" (any case) with a Guid id
 * are looked up; anything else, a missing item or an empty owner gives null.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.SharedKernel.Documents;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Api.Services;

public sealed class InboxDocumentOwnerResolver : IDocumentOwnerResolver
{
    private readonly IServiceScopeFactory _scopeFactory;

    public InboxDocumentOwnerResolver(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

    public async Task<string?> GetOwnerUserIdAsync(string tenantId, DocumentRef docRef, CancellationToken ct = default)
    {
        if (!string.Equals(docRef.Type, "inbox", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!Guid.TryParse(docRef.Id, out var id))
            return null;

        // A fresh async scope per call resolves the scoped inbox service and disposes it within
        // this lookup.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var inbox = scope.ServiceProvider.GetRequiredService<IInboxService>();
        var item = await inbox.GetByIdSystemAsync(tenantId, id, ct);

        return string.IsNullOrEmpty(item?.UserId) ? null : item.UserId;
    }
}
