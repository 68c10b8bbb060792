namespace ValraVan.Sink.Abstractions;

/// <summary>Outcome of a delivery attempt by a sink.</summary>
public record SinkShipResult(bool Success, int DeliveredCount, string? Error);
