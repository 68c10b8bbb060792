namespace ValraVan.Application.Abstractions.Models;

/// <summary>
/// Request to get memory usage diagnostics.
/// </summary>
public record DiagnosticsMemoryRequest;

/// <summary>
/// Response with detailed memory usage breakdown.
/// </summary>
public record DiagnosticsMemoryResponse(
   DateTime Timestamp,      // when this diagnostic snapshot was captured (UTC)
   double TotalMb,          // total .NET managed heap size in megabytes
   CategoryMemory Categories   // breakdown of memory by category (messages, attachments, indices, etc)
);

/// <summary>
/// Memory usage broken down by category (rough estimates).
/// </summary>
public record CategoryMemory(
   double MessagesMb,           // rough estimate of memory used by all ValraVan messages and conversation state
   double AttachmentMetaMb,     // rough estimate of memory used by attachment metadata (not file content)
   double IndicesMb,            // rough estimate of memory used by indices and derived structures
   double OtherMb               // total memory minus (messages + attachment meta + indices)
);

/// <summary>
/// Request for storage system status diagnostics.
/// </summary>
public record DiagnosticsStorageRequest;

/// <summary>
/// Response with storage system information.
/// </summary>
public record DiagnosticsStorageResponse(
   DateTime Timestamp,                     // when this diagnostic snapshot was captured (UTC)
   int StorageSystemsConfigured,           // number of storage systems registered with ValraVan
   IReadOnlyList<StorageSystemInfo> StorageSystems     // details about each storage backend
);

/// <summary>
/// Information about a storage system.
/// </summary>
public record StorageSystemInfo(
   string Type,      // storage system type
   string Provider,  // underlying implementation
   string Status    // operational status
);

/// <summary>
/// Request for runtime performance diagnostics.
/// </summary>
public record DiagnosticsPerformanceRequest;

/// <summary>
/// Response with .NET runtime performance stats.
/// </summary>
public record DiagnosticsPerformanceResponse(
   DateTime Timestamp,      // when this diagnostic snapshot was captured (UTC)
   GcInfo Gc,            // .NET garbage collector (GC) statistics
   ThreadingInfo Threading    // .NET thread pool statistics
);

/// <summary>
/// Garbage collector statistics.
/// </summary>
public record GcInfo(
   int Gen0Collections,     // cumulative number of Gen0 (smallest, fastest) garbage collections
   int Gen1Collections,     // cumulative number of Gen1 (medium-sized) garbage collections
   int Gen2Collections,     // cumulative number of Gen2 (full/large) garbage collections
   long TotalMemoryMb,      // total bytes used on the .NET managed heap (in megabytes)
   long TotalAllocatedBytesMb  // total heap memory allocated by the process since it started (in megabytes)
);

/// <summary>
/// Thread pool and work item statistics.
/// </summary>
public record ThreadingInfo(
   int WorkerThreads,       // number of active threads in the thread pool
   long PendingWorkItems,   // number of queued tasks waiting to start (0 = idle/no backlog)
   long CompletedWorkItems  // cumulative number of completed tasks since process start
);
