namespace ValraVan.Application.Abstractions;

/// <summary>
/// One realtime wire message: the event classifier plus the id of the Focus the event belongs to and its
/// type-specific payload.
/// </summary>
public record FocusRealtimeEvent(string Type, string FocusKey, object? Payload = null);
