/*
 * Maps OutboxEntry to a relational table named OutboxEntries or a name given to the constructor.
 * Configure stores every DateTimeOffset as a long of UTC ticks, string arrays and metadata as JSON
 * text, and Status as an int. It also adds two composite indexes whose names include the table
 * name. All JSON conversions share one static serializer options instance.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Dispatch.IO.Outbox.EfCore;

/// <summary>
/// Default EF Core entity configuration for <see cref="OutboxEntry"/>.
/// </summary>
public sealed class OutboxEntityConfiguration : IEntityTypeConfiguration<OutboxEntry>
{
    /// <summary>
    /// Default table name. Override via the constructor parameter.
    /// </summary>
    public const string DefaultTableName = "OutboxEntries";

    private readonly string _tableName;

    /// <summary>
    /// Creates the configuration with the default table name.
    /// </summary>
    public OutboxEntityConfiguration() : this(DefaultTableName)
    {
    }

    /// <summary>
    /// Creates the configuration with a custom table name.
    /// </summary>
    public OutboxEntityConfiguration(string tableName)
    {
        // Null, empty or whitespace names throw here, before the name reaches the table and index
        // names.
        ArgumentException.ThrowIfNullOrWhiteSpace(tableName);
        _tableName = tableName;
    }

    /// <summary>
    /// One shared instance means writes and reads in every converter use the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new(JsonSerializerDefaults.Web);

    private static string SerializeStringArray(string[] v) =>
        JsonSerializer.Serialize(v, s_jsonOptions);

    /// <summary>
    /// A stored JSON null deserializes to null, which is replaced by an empty array so the property
    /// never comes back null.
    /// </summary>
    private static string[] DeserializeStringArray(string v) =>
        JsonSerializer.Deserialize<string[]>(v, s_jsonOptions) ?? [];

    /// <inheritdoc />
    public void Configure(EntityTypeBuilder<OutboxEntry> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        builder.ToTable(_tableName);
        builder.HasKey(e => e.Id);

        builder.Property(e => e.MessageType)
            .IsRequired()
            .HasMaxLength(256);

        // DateTimeOffset -> bigint (UTC ticks) for portable ordering + filtering
        builder.Property(e => e.CreatedAt)
            .HasConversion(
                v => v.UtcTicks,
                v => new DateTimeOffset(v, TimeSpan.Zero))
            .IsRequired();

        // A null value stays null in both directions. Reading rebuilds the value with a zero
        // offset, so 10:00+02:00 is saved and read back as 08:00+00:00.
        builder.Property(e => e.DispatchedAt)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? (DateTimeOffset?)null : new DateTimeOffset(v.Value, TimeSpan.Zero));

        builder.Property(e => e.LockedUntil)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? (DateTimeOffset?)null : new DateTimeOffset(v.Value, TimeSpan.Zero));

        builder.Property(e => e.Destinations)
            .HasConversion(
                v => SerializeStringArray(v),
                v => DeserializeStringArray(v))
            .IsRequired();

        // Rows inserted without this column get an empty JSON array, which reads back as an empty
        // string array.
        builder.Property(e => e.DispatchedGateways)
            .HasConversion(
                v => SerializeStringArray(v),
                v => DeserializeStringArray(v))
            .IsRequired()
            .HasDefaultValueSql("'[]'");

        builder.Property(e => e.Payload)
            .IsRequired();

        // The enum is stored as its integer value, so renumbering its members would change the
        // meaning of rows already stored.
        builder.Property(e => e.Status)
            .HasConversion<int>()
            .IsRequired();

        builder.Property(e => e.Metadata)
            .HasConversion(
                v => v == null ? null : JsonSerializer.Serialize(v, s_jsonOptions),
                v => v == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(v, s_jsonOptions))
            .HasMaxLength(4096);

        builder.Property(e => e.RetryAfter)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.UtcTicks,
                v => v == null ? (DateTimeOffset?)null : new DateTimeOffset(v.Value, TimeSpan.Zero));

        // A duration has no offset, so raw Ticks are stored. For example, five minutes is stored
        // as 3,000,000,000.
        builder.Property(e => e.MaxAge)
            .HasConversion(
                v => v == null ? (long?)null : v.Value.Ticks,
                v => v == null ? (TimeSpan?)null : TimeSpan.FromTicks(v.Value));

        builder.Property(e => e.OrderingKey).HasMaxLength(256);
        builder.Property(e => e.Sequence).IsRequired().HasDefaultValue(0L);

        // For the default table name this index is IX_OutboxEntries_Pending. Putting the table
        // name into index names keeps them distinct when several tables are configured.
        builder.HasIndex(e => new { e.Status, e.RetryCount, e.CreatedAt, e.Sequence })
            .HasDatabaseName($"IX_{_tableName}_Pending");

        builder.HasIndex(e => new { e.OrderingKey, e.Sequence })
            .HasDatabaseName($"IX_{_tableName}_Ordering");
    }
}
