namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Summary of .NET ThreadPool state for UI.
/// </summary>
public record UiThreadingInfo(
    int WorkerThreads,
    long PendingWorkItems,
    long CompletedWorkItems);
