/*
 * Keeps text attachments in EF Core, each identified by tenant, focus key and name, with saving as
 * an upsert on that triple. Every method creates and disposes its own context from the factory, so
 * calls share no tracked state and may run in any order. Reads use no-tracking projections, so a
 * listing gets the content's character length without the content itself.
 */
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Storage.EfCore.Entities;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Infrastructure.Attachments;

/// <summary>
/// <c>IFocusAttachmentStore</c> over EF Core.
/// </summary>
public sealed class EfCoreFocusAttachmentStore(IDbContextFactory<ValraVan.Storage.EfCore.ValraVanDbContext> dbFactory)
    : IFocusAttachmentStore
{
    public async Task SaveAsync(string tenantId, string focusKey, string name, string contentType, string content, string? createdBy, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The lookup uses the full triple, so a name is unique only within one tenant and focus
        // key; the same name under another focus key is a separate row.
        var existing = await db.FocusAttachments
            .FirstOrDefaultAsync(a => a.TenantId == tenantId && a.FocusKey == focusKey && a.Name == name, ct)
            .ConfigureAwait(false);

        if (existing is null)
        {
            db.FocusAttachments.Add(new FocusAttachmentEntity
            {
                TenantId = tenantId,
                FocusKey = focusKey,
                Name = name,
                ContentType = contentType,
                Content = content,
                CreatedBy = createdBy,
                CreatedAtUtc = DateTime.UtcNow
            });
        }
        else
        {
            // An update changes content and type in place but keeps CreatedAtUtc, so a row's
            // creation time is that of its first save.
            existing.ContentType = contentType;
            existing.Content = content;
            // A null author on a re-save keeps the earlier author instead of clearing it.
            existing.CreatedBy = createdBy ?? existing.CreatedBy;
            existing.UpdatedAtUtc = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FocusAttachmentMetadata>> ListAsync(string tenantId, string focusKey, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        return await db.FocusAttachments
            .AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.FocusKey == focusKey)
            .OrderBy(a => a.Name)
            .Select(a => new FocusAttachmentMetadata(
                a.Name,
                a.ContentType,
                a.Content.Length,
                a.CreatedBy ?? string.Empty,
                a.CreatedAtUtc,
                a.UpdatedAtUtc))
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task<FocusAttachmentRecord?> GetAsync(string tenantId, string focusKey, string name, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Yields null when no row matches the triple. The record carries no UpdatedAtUtc, unlike
        // the listing metadata.
        return await db.FocusAttachments
            .AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.FocusKey == focusKey && a.Name == name)
            .Select(a => new FocusAttachmentRecord(
                a.Name,
                a.ContentType,
                a.Content,
                a.Content.Length,
                a.CreatedBy ?? string.Empty,
                a.CreatedAtUtc))
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task DeleteAsync(string tenantId, string focusKey, string name, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Deletes in the database without loading entities; a missing name affects zero rows and
        // does not throw.
        await db.FocusAttachments
            .Where(a => a.TenantId == tenantId && a.FocusKey == focusKey && a.Name == name)
            .ExecuteDeleteAsync(ct)
            .ConfigureAwait(false);
    }
}
