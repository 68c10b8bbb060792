namespace ValraVan.Sink.Abstractions;

/// <summary>Data contract for a single metric record.</summary>
public record MetricEntry(
    string Name,
    double Value,
    DateTime Timestamp,
    Dictionary<string, string> Labels);
