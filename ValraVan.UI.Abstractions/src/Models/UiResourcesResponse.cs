/*
 * Immutable records grouping memory, processor count and process details into one reply.
 */
namespace ValraVan.UI.Abstractions.Models
{
    public record UiResourcesResponse(
        UiMemoryInfo Memory,
        UiCpuInfo Cpu,
        UiProcessInfo Process
    );

    public record UiMemoryInfo(
        long WorkingSetMb,
        long GcHeapSizeMb
    );

    public record UiCpuInfo(
        int ProcessorCount
    );

    /// <summary>
    /// Uptime is plain text, not a TimeSpan, so its format is set wherever it is built.
    /// </summary>
    public record UiProcessInfo(
        string Uptime,
        int ThreadCount
    );
}
