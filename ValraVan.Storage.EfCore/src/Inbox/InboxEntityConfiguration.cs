/*
 * Maps InboxEntry to a table whose name is set at construction. The four time properties are
 * stored as UTC ticks and read back with a zero offset, so the instant is kept but the original
 * offset is not. Status is stored as its integer enum value, and Metadata as JSON text of at most
 * 4096 characters. Both index names contain the table name, so two configurations with different
 * tables do not clash.
 */
using System.Text.Json;
using Dispatch.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dispatch.IO.Inbox.EfCore;

/// <summary>
/// Default EF Core entity configuration for <see cref="InboxEntry"/>: times as UTC ticks, a unique
/// idempotency key and a pending-scan index.
/// </summary>
public sealed class InboxEntityConfiguration : IEntityTypeConfiguration<InboxEntry>
{
    /// <summary>Default table name.</summary>
    public const string DefaultTableName = "InboxEntries";

    /// <summary>
    /// One static instance serves every configuration and every conversion. Web defaults also make
    /// reads case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _tableName;

    public InboxEntityConfiguration() : this(DefaultTableName)
    {
    }

    /// <summary>
    /// The name must be non-blank, since it also goes into the index names.
    /// </summary>
    public InboxEntityConfiguration(string tableName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        _tableName = tableName;
    }

    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<InboxEntry> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.ToTable(_tableName);
        builder.HasKey(e => e.Id);

        builder.Property(e => e.IdempotencyKey).IsRequired().HasMaxLength(512);
        builder.Property(e => e.MessageType).IsRequired().HasMaxLength(256);
        builder.Property(e => e.Payload).IsRequired();

        // A value with a +02:00 offset comes back as the same instant at +00:00.
        builder.Property(e => e.CreatedAt)
            .HasConversion(v => v.UtcTicks, v => new DateTimeOffset(v, TimeSpan.Zero))
            .IsRequired();
        // Nullable times stay null in both directions, and other values use the same tick
        // conversion.
        builder.Property(e => e.ProcessedAt)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? (DateTimeOffset?)null : new DateTimeOffset(v.Value, TimeSpan.Zero));
        builder.Property(e => e.LockedUntil)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? (DateTimeOffset?)null : new DateTimeOffset(v.Value, TimeSpan.Zero));
        builder.Property(e => e.RetryAfter)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? (DateTimeOffset?)null : new DateTimeOffset(v.Value, TimeSpan.Zero));

        // Stored values depend on the enum's numbers, so renumbering its members changes the
        // meaning of existing rows.
        builder.Property(e => e.Status).HasConversion<int>().IsRequired();

        // Null metadata is stored as null instead of a JSON literal.
        builder.Property(e => e.Metadata)
            .HasConversion(
                v => v == null ? null : JsonSerializer.Serialize(v, s_jsonOptions),
                v => v == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(v, s_jsonOptions))
            .HasMaxLength(4096);

        // A repeated delivery fails on this index; that failure is the dedupe.
        builder.HasIndex(e => e.IdempotencyKey)
            .IsUnique()
            .HasDatabaseName($"IX_{_tableName}_IdempotencyKey");

        // Status comes first, so a scan filtered by status can use the index, with retry count and
        // age as the next columns.
        builder.HasIndex(e => new { e.Status, e.RetryCount, e.CreatedAt })
            .HasDatabaseName($"IX_{_tableName}_Pending");
    }
}
