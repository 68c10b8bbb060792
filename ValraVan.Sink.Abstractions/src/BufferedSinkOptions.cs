/*
 * Plain settings: Directory may stay null, while the other three default to 1000, 100 and 500.
 */
namespace ValraVan.Sink.Abstractions;

public class BufferedSinkOptions
{
    public string? Directory { get; set; }
    public int PollIntervalMs { get; set; } = 1000;
    public int BatchSize { get; set; } = 100;
    public int CompactAfterAcks { get; set; } = 500;
}
