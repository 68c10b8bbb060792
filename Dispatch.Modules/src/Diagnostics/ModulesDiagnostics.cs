/*
 * Declares the shared tracing source, meter and message counter that module code uses to report
 * telemetry under one name and version.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Dispatch.Modules.Diagnostics;

internal static class ModulesDiagnostics
{
    /// <summary>
    /// Tracing and metrics use the same name, so one name identifies both signals.
    /// </summary>
    internal const string ActivitySourceName = "Dispatch.IO.Modules";
    internal const string MeterName = "Dispatch.IO.Modules";

    internal static readonly ActivitySource ActivitySource = new(ActivitySourceName, "0.1.0");
    internal static readonly Meter Meter = new(MeterName, "0.1.0");

    internal static readonly Counter<long> ModuleMessages =
        Meter.CreateCounter<long>("dispatch.io.module_messages", "messages", "Inbound module messages dispatched");
}
