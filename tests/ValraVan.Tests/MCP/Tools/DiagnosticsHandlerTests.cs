/*
 * Tests the diagnostics health handler, which lists each store with its status and each registered
 * driver. A driver is judged first by its recent success recorded in tool analytics, and only
 * otherwise by its own probe. Store and Analytics are plain classes with one method each, passed
 * through PortFake.Of as the vector store and analytics ports.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.MCP.Tools.McpTools.Diagnostics.Handlers;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Manifest;
using ValraVan.Plugin.Host.Manifest;
using ValraVan.Storage.Abstractions;
using ValraVan.Tests.Application;

namespace ValraVan.Tests.MCP.Tools;

public class DiagnosticsHandlerTests
{
    [Fact]
    public async Task Health_reports_each_store_and_judges_drivers_by_recent_traffic_before_probing()
    {
        var drivers = new DriverServiceRegistry();
        // The ocr probe returns false and ocr has no traffic entry, so it is expected as
        // unhealthy.
        drivers.Register("ocr", new ServiceProvision { Service = "IDocumentExtractor" }, new object(), _ => Task.FromResult(false));
        // This probe throws, so the test fails if the handler probes a driver whose last success
        // is recent.
        drivers.Register("whisper", new ServiceProvision { Service = "IAudioTranscriber" }, new object(),
            _ => throw new InvalidOperationException("probe must not run while traffic is fresh"));
        var traffic = new Dictionary<string, Dictionary<string, string>>
        {
            [PluginOutcomeKey.For("whisper", "driver")] = new() { ["lastSuccessAt"] = DateTime.UtcNow.AddMinutes(-2).ToString("O") },
        };
        var handler = new DiagnosticsHealthHandler(NullLogger<DiagnosticsHealthHandler>.Instance,
            PortFake.Of<IVectorStore>(new Store()), PortFake.Of<IEventStore>(new object()), driverRegistry: drivers,
            analyticsStore: PortFake.Of<IToolAnalyticsStore>(new Analytics(traffic)));

        var health = (await handler.HandleAsync(new DiagnosticsHealthRequest())).Value!;

        // The overall status stays healthy even though the ocr driver is unhealthy.
        Assert.Equal("healthy", health.Status);
        // Stores come first in a fixed order, then drivers in registration order.
        Assert.Equal(
            new[] { ("VectorStore", "healthy"), ("EventStore", "healthy"), ("Driver:ocr", "unhealthy"), ("Driver:whisper", "healthy") },
            health.Services.Select(s => (s.Service, s.Status)));
    }

    [Fact]
    public async Task Health_is_degraded_when_a_store_fails_or_is_missing()
    {
        var handler = new DiagnosticsHealthHandler(NullLogger<DiagnosticsHealthHandler>.Instance,
            PortFake.Of<IVectorStore>(new Store { Down = true }));

        var health = (await handler.HandleAsync(new DiagnosticsHealthRequest())).Value!;

        Assert.Equal("degraded", health.Status);
        // The failing vector store is unhealthy and carries an error text, the event store that
        // was never passed is unavailable, and the report as a whole is degraded.
        Assert.Equal(new[] { "unhealthy", "unavailable" }, health.Services.Select(s => s.Status));
        Assert.False(string.IsNullOrEmpty(health.Services[0].Error));
    }

    public sealed class Store
    {
        public bool Down;
        /// <summary>
        /// When Down is set, the existence check throws HttpRequestException instead of returning.
        /// </summary>
        public Task<bool> CollectionExistsAsync(string c, CancellationToken ct) =>
            Down ? throw new HttpRequestException("connection refused") : Task.FromResult(true);
    }

    public sealed class Analytics(Dictionary<string, Dictionary<string, string>> stats)
    {
        public Task<Dictionary<string, Dictionary<string, string>>> GetAllToolStatsAsync(CancellationToken ct) => Task.FromResult(stats);
    }
}
