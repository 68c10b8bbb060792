namespace ValraVan.Application.Abstractions.Models;

/// <summary>Request for service health diagnostics.</summary>
public record DiagnosticsHealthRequest;

/// <summary>Overall status ("healthy"/"degraded") with one entry per checked service.</summary>
public record DiagnosticsHealthResponse(
    string Status,
    DateTime Timestamp,
    IReadOnlyList<ServiceHealth> Services);

/// <summary>Health of one service; Error is set only when it is unhealthy.</summary>
public record ServiceHealth(string Service, string Status, string? Error = null);

/// <summary>Request for process resource diagnostics.</summary>
public record DiagnosticsResourcesRequest;

/// <summary>Process resource snapshot.</summary>
public record DiagnosticsResourcesResponse(
    DateTime Timestamp,
    MemoryInfo Memory,
    CpuInfo Cpu,
    ProcessInfo Process);

/// <summary>Memory figures in megabytes and GC collection counts.</summary>
public record MemoryInfo(
    long WorkingSetMb,
    long PrivateMemoryMb,
    long GcHeapSizeMb,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections);

public record CpuInfo(int ProcessorCount, double TotalProcessorTimeSeconds);

public record ProcessInfo(int Id, string Uptime, int ThreadCount);
