using ValraVan.Infrastructure;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ValraVan.Infrastructure.ClickHouse;

public static class InfrastructureBuilderClickHouseExtensions
{
    public static InfrastructureBuilder UseClickHouseAnalytics(this InfrastructureBuilder builder)
    {
        var services = builder.Services;
        var config = builder.Configuration;

        services.AddOptions<ClickHouseOptions>()
            .Bind(config.GetSection(ClickHouseOptions.SectionName));

        // ClickHouseOptions.ConnectionString gates whether ClickHouse is required
        // for this host. An empty value means the deployment has no ClickHouse,
        // so register the no-op writer and skip the projection consumer rather
        // than stamping a non-functional ClickHouseEventWriter into the container.
        var options = new ClickHouseOptions();
        // Bound eagerly into a local copy because registration choices have to be made now, before
        // any container exists to resolve IOptions.
        config.GetSection(ClickHouseOptions.SectionName).Bind(options);
        if (string.IsNullOrWhiteSpace(options.ConnectionString))
        {
            // TryAdd keeps a writer registered earlier, so a host-supplied implementation wins
            // over this default.
            services.TryAddSingleton<IClickHouseEventWriter, NoOpClickHouseEventWriter>();
            return builder;
        }

        services.TryAddSingleton<IClickHouseEventWriter, ClickHouseEventWriter>();

        if (options.ProjectInboxEvents)
        {
            // AddSingleton rather than TryAdd, since several IInboxEventConsumer implementations
            // may sit side by side; calling this twice registers the consumer twice.
            services.AddSingleton<IInboxEventConsumer, ClickHouseInboxConsumer>();
        }

        return builder;
    }
}
