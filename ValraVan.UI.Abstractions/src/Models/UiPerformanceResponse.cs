/*
 * Immutable records pairing garbage-collector counts and memory totals with threading details.
 */
namespace ValraVan.UI.Abstractions.Models
{
    public record UiPerformanceResponse(
        UiGcInfo Gc,
        UiThreadingInfo Threading
    );

    public record UiGcInfo(
        int Gen0Collections,
        int Gen1Collections,
        int Gen2Collections,
        long TotalMemoryMb,
        long TotalAllocatedBytesMb
    );
}
