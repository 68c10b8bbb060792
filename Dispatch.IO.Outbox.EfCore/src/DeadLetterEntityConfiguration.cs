/*
 * Maps each dead-letter entry to one table. The message id is stored as text, the enum is stored
 * by name, and both timestamps are stored as UTC tick counts. The index matches the filters the
 * store uses for pending lists and cleanup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Mapping for <see cref="DeadLetterEntry"/> to table <c>DeadLetterEntries</c>;
/// portable across providers.
/// </summary>
public sealed class DeadLetterEntityConfiguration : IEntityTypeConfiguration<DeadLetterEntry>
{
    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<DeadLetterEntry> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.ToTable("DeadLetterEntries");
        builder.HasKey(e => e.Id);

        // The Guid is written with ToString, which gives 36 characters and fits in 64. On read,
        // Guid.Parse throws if the stored text is not a valid Guid.
        builder.Property(e => e.OriginalMessageId)
            .IsRequired()
            .HasMaxLength(64)
            .HasConversion(v => v.ToString(), v => Guid.Parse(v));

        builder.Property(e => e.MessageType)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(e => e.Payload)
            .IsRequired();

        builder.Property(e => e.Source)
            .IsRequired()
            .HasMaxLength(16);

        builder.Property(e => e.Reason)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(e => e.TotalAttempts)
            .IsRequired();

        builder.Property(e => e.LastError);

        // The offset is dropped on write and comes back as zero. For example, 10:00 at +02:00
        // reads back as 08:00 at +00:00. Because the column holds plain integers, queries that
        // order or compare these values work on instants.
        builder.Property(e => e.CreatedAt)
            .IsRequired()
            .HasConversion(v => v.UtcTicks, v => new DateTimeOffset(v, TimeSpan.Zero));

        builder.Property(e => e.ResolvedAt)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? null : new DateTimeOffset(v.Value, TimeSpan.Zero));

        // The enum is stored by member name, so renaming a member stops rows saved under the old
        // name from converting back.
        builder.Property(e => e.Resolution)
            .HasConversion<string>()
            .HasMaxLength(64);

        builder.Property(e => e.ResolutionNotes);

        // This index covers pending queries, which filter on ResolvedAt being null and order by
        // CreatedAt, and it also covers cleanup's filter on both columns.
        builder.HasIndex(e => new { e.ResolvedAt, e.CreatedAt })
            .HasDatabaseName("IX_DeadLetterEntries_ResolvedAt_CreatedAt");
    }
}
