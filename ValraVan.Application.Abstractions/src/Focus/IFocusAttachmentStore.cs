/*
 * Stores named text attachments per tenant and focus key: each is saved with a content type and
 * creator, listed as metadata, fetched as a full record (null when absent), or deleted by name.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Application.Abstractions.Focus;

public interface IFocusAttachmentStore
{
    Task SaveAsync(string tenantId, string focusKey, string name, string contentType, string content, string createdBy, CancellationToken ct = default);
    Task<IReadOnlyList<FocusAttachmentMetadata>> ListAsync(string tenantId, string focusKey, CancellationToken ct = default);
    Task<FocusAttachmentRecord?> GetAsync(string tenantId, string focusKey, string name, CancellationToken ct = default);
    Task DeleteAsync(string tenantId, string focusKey, string name, CancellationToken ct = default);
}
