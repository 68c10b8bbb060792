/*
 * Maps media assets to the media_asset table, with its column names, length limits and the two
 * indexes that the store and the alt-text sweep query by. MediaAssetStore and MediaAltTextEnricher
 * each create contexts from a factory and work on MediaAssetRow. AltTextStatus holds one of the
 * MediaAltTextStatus strings.
 */
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Media.Infrastructure.Postgres;

/// <summary>One stored media asset: its content, where the bytes live, and its alt text.</summary>
public sealed class MediaAssetRow
{
    public Guid Id { get; set; }
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// Lowercase hex SHA-256 of the bytes as MediaAssetStore writes it, 64 characters.
    /// </summary>
    public string ContentHash { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long ByteSize { get; set; }
    /// <summary>
    /// Object name inside the media bucket, tenant and hash joined by a slash.
    /// </summary>
    public string ObjectName { get; set; } = string.Empty;
    public string? SourceRef { get; set; }
    public string? AltText { get; set; }
    /// <summary>
    /// Stored as text; the longest status, pending, has seven characters, within the 16 the column
    /// allows.
    /// </summary>
    public string AltTextStatus { get; set; } = MediaAltTextStatus.NotApplicable;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>Alt-text states: images start pending, everything else needs none.</summary>
public static class MediaAltTextStatus
{
    public const string Pending = "pending";
    public const string Done = "done";
    public const string Failed = "failed";
    public const string NotApplicable = "n/a";
}

/// <summary>The media asset table (<c>media_asset</c>), one row per tenant and content hash.</summary>
public sealed class MediaDbContext(DbContextOptions<MediaDbContext> options) : DbContext(options)
{
    public DbSet<MediaAssetRow> Assets => Set<MediaAssetRow>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MediaAssetRow>(e =>
        {
            e.ToTable("media_asset");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id");
            e.Property(x => x.TenantId).HasColumnName("tenant_id").HasMaxLength(200);
            e.Property(x => x.ContentHash).HasColumnName("content_hash").HasMaxLength(64);
            e.Property(x => x.ContentType).HasColumnName("content_type").HasMaxLength(200);
            e.Property(x => x.ByteSize).HasColumnName("byte_size");
            e.Property(x => x.ObjectName).HasColumnName("object_name").HasMaxLength(512);
            e.Property(x => x.SourceRef).HasColumnName("source_ref").HasMaxLength(2048);
            e.Property(x => x.AltText).HasColumnName("alt_text");
            e.Property(x => x.AltTextStatus).HasColumnName("alt_text_status").HasMaxLength(16);
            e.Property(x => x.CreatedAt).HasColumnName("created_at");
            e.Property(x => x.UpdatedAt).HasColumnName("updated_at");
            // The unique pair backs the store's deduplication, so only one row can exist per
            // tenant and content hash.
            e.HasIndex(x => new { x.TenantId, x.ContentHash }).IsUnique().HasDatabaseName("ix_media_asset_tenant_hash");
            // Serves the sweep's filter on pending and failed rows.
            e.HasIndex(x => x.AltTextStatus).HasDatabaseName("ix_media_asset_alt_text_status");
        });
    }
}
