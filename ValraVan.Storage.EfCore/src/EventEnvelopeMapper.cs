using System.Text.Json;
using ValraVan.SharedKernel;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.EfCore;

/// <summary>
/// Maps stored <see cref="EventEnvelopeEntity"/> rows to <see cref="EventEnvelope"/>s.
/// </summary>
public static class EventEnvelopeMapper
{
    /// <summary>
    /// Copies the row's columns; <see cref="EventEnvelope.Event"/> is deserialized only when the
    /// registry knows the stored event type, and stays null otherwise (the raw JSON is always in
    /// <see cref="EventEnvelope.EventData"/>).
    /// </summary>
    public static EventEnvelope ToEnvelope(EventEnvelopeEntity entity, IEventTypeRegistry? registry)
    {
        ArgumentNullException.ThrowIfNull(entity);

        IDomainEvent? @event = null;
        var eventType = registry?.GetEventType(entity.EventType);
        if (eventType is not null)
            @event = JsonSerializer.Deserialize(entity.EventData, eventType) as IDomainEvent;

        IDictionary<string, object> metadata = string.IsNullOrEmpty(entity.MetadataJson)
            ? new Dictionary<string, object>()
            : JsonSerializer.Deserialize<Dictionary<string, object>>(entity.MetadataJson) ?? new Dictionary<string, object>();

        return new EventEnvelope
        {
            Sequence = entity.Sequence,
            CommitId = entity.CommitId,
            Id = entity.Id,
            Event = @event,
            EventData = entity.EventData,
            AggregateId = entity.AggregateId,
            AggregateType = entity.AggregateType,
            EventType = entity.EventType,
            AggregateVersion = entity.AggregateVersion,
            SchemaVersion = entity.SchemaVersion,
            StoredAt = entity.StoredAt,
            Metadata = metadata,
        };
    }
}
