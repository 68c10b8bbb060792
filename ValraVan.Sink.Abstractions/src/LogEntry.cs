namespace ValraVan.Sink.Abstractions;

/// <summary>Data contract for a single log record.</summary>
public record LogEntry(
    string Message,
    string Level,
    DateTime Timestamp,
    Dictionary<string, string> Labels);
