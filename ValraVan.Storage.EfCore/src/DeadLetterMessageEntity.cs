using System;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// EF Core entity for persisting dead letter messages.
/// </summary>
public class DeadLetterMessageEntity
{
    /// <summary>
    /// Internal dead letter ID (GUID as string)
    /// </summary>
    public string Id { get; set; } = null!;

    /// <summary>
    /// Original message ID from the failed envelope
    /// </summary>
    public string OriginalMessageId { get; set; } = null!;

    /// <summary>
    /// Serialized message data (JSON)
    /// </summary>
    public string MessageData { get; set; } = null!;

    /// <summary>
    /// Message type name
    /// </summary>
    public string MessageType { get; set; } = null!;

    /// <summary>
    /// Source of the failure
    /// </summary>
    public DeadLetterSource Source { get; set; }

    /// <summary>
    /// Reason for the failure
    /// </summary>
    public DeadLetterReason Reason { get; set; }

    /// <summary>
    /// Total number of delivery attempts before dead lettering
    /// </summary>
    public int TotalAttempts { get; set; }

    /// <summary>
    /// Last error message
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Exception details
    /// </summary>
    public string? ExceptionDetails { get; set; }

    /// <summary>
    /// Timestamp when the message was dead-lettered
    /// </summary>
    public DateTime DeadLetteredAt { get; set; }

    /// <summary>
    /// Original timestamp when message was first created
    /// </summary>
    public DateTime OriginalTimestamp { get; set; }

    /// <summary>
    /// Resolution status
    /// </summary>
    public DeadLetterResolution Resolution { get; set; }

    /// <summary>
    /// Notes from the resolver
    /// </summary>
    public string? ResolutionNotes { get; set; }

    /// <summary>
    /// When the message was resolved
    /// </summary>
    public DateTime? ResolvedAt { get; set; }

    /// <summary>
    /// Correlation ID for tracing
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Metadata JSON
    /// </summary>
    public string? MetadataJson { get; set; }
}
