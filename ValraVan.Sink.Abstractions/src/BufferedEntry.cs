namespace ValraVan.Sink.Abstractions;

/// <summary>A row stored in the sink's persistent buffer.</summary>
public record BufferedEntry(string Id, string Json, DateTimeOffset WrittenAt);
