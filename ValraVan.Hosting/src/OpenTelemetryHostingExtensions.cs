/*
 * Registers OpenTelemetry tracing and metrics only when an OTLP endpoint is found, in
 * configuration first and the process environment second; otherwise it logs that telemetry is off
 * and returns the builder unchanged. Traces carry HTTP client spans plus the ValraVan.* and
 * Dispatch.* sources and go to that endpoint over gRPC. Metrics carry HTTP client, runtime and
 * ValraVan.* meters and go over HTTP/protobuf to their own endpoint every 15 seconds. Callers can
 * add instrumentation through the two optional callbacks.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Serilog;

namespace ValraVan.Hosting;

/// <summary>
/// Traces and metrics export over OTLP, switched on by <c>OTEL_EXPORTER_OTLP_ENDPOINT</c>.
/// </summary>
public static class OpenTelemetryHostingExtensions
{
    public static IHostApplicationBuilder AddValraVanOpenTelemetry(
        this IHostApplicationBuilder builder,
        string serviceRole,
        Action<TracerProviderBuilder>? configureTracing = null,
        Action<MeterProviderBuilder>? configureMetrics = null)
    {
        var otlpEndpoint = builder.Configuration["OTEL_EXPORTER_OTLP_ENDPOINT"]
            ?? Environment.GetEnvironmentVariable("OTEL_EXPORTER_OTLP_ENDPOINT");
        if (string.IsNullOrWhiteSpace(otlpEndpoint))
        {
            Log.Information("OpenTelemetry disabled (set OTEL_EXPORTER_OTLP_ENDPOINT to enable)");
            return builder;
        }

        // Without OTEL_SERVICE_NAME the name is composed from the role and tenant; for example,
        // role "api" with no Tenant:Id gives "valravan-api-untenanted".
        var serviceName = builder.Configuration["OTEL_SERVICE_NAME"]
            ?? "valravan-" + serviceRole + "-" + (builder.Configuration["Tenant:Id"] ?? "untenanted");

        builder.Services.AddOpenTelemetry()
            .ConfigureResource(r => r.AddService(serviceName, serviceInstanceId: Environment.MachineName))
            .WithTracing(tracing =>
            {
                tracing.AddHttpClientInstrumentation()
                    .AddSource("ValraVan.*")
                    .AddSource("Dispatch.*");
                configureTracing?.Invoke(tracing);
                tracing.AddOtlpExporter(o =>
                {
                    // A value that passes the blank check but is not an absolute URI makes this
                    // constructor throw when the exporter options are built.
                    o.Endpoint = new Uri(otlpEndpoint);
                    o.Protocol = OtlpExportProtocol.Grpc;
                });
            })
            .WithMetrics(metrics =>
            {
                metrics.AddHttpClientInstrumentation()
                    .AddRuntimeInstrumentation()
                    .AddMeter("ValraVan.*");
                configureMetrics?.Invoke(metrics);
                metrics.AddOtlpExporter((exp, reader) =>
                {
                    // Metrics ignore otlpEndpoint: without OTEL_EXPORTER_OTLP_METRICS_ENDPOINT
                    // they go to this fixed address even when traces go elsewhere.
                    var metricsEndpoint = builder.Configuration["OTEL_EXPORTER_OTLP_METRICS_ENDPOINT"] ?? "http://mimir:9009/otlp";
                    exp.Endpoint = new Uri(metricsEndpoint);
                    exp.Protocol = OtlpExportProtocol.HttpProtobuf;
                    reader.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds = 15000;
                });
            });

        Log.Information("OpenTelemetry: traces → {Tempo}, metrics → Mimir OTLP, service={Service}", otlpEndpoint, serviceName);
        return builder;
    }
}
