/*
 * Registers PluginSqliteConventionPlugin as an EF Core convention-set plugin for any context whose
 * options carry this extension. EF Core calls ApplyServices while it builds its internal service
 * provider, and ExtensionInfo tells it that the extension is not a database provider.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Plugin.SDK.Storage;

/// <summary>
/// Options extension that puts <see cref="PluginSqliteConventionPlugin"/> into the EF Core
/// services of a plugin's SQLite context.
/// </summary>
internal sealed class PluginSqliteOptionsExtension : IDbContextOptionsExtension
{
    private DbContextOptionsExtensionInfo? _info;

    public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

    public void ApplyServices(IServiceCollection services) =>
        new EntityFrameworkServicesBuilder(services)
            .TryAdd<IConventionSetPlugin, PluginSqliteConventionPlugin>();

    public void Validate(IDbContextOptions options)
    {
    }

    private sealed class ExtensionInfo(IDbContextOptionsExtension extension) : DbContextOptionsExtensionInfo(extension)
    {
        public override bool IsDatabaseProvider => false;

        public override string LogFragment => "using PluginSqliteConventions ";

        /// <summary>
        /// The extension has no settings, so every instance hashes to 0 and matches any other
        /// ExtensionInfo, which lets all contexts using it share one cached internal service
        /// provider.
        /// </summary>
        public override int GetServiceProviderHashCode() => 0;

        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other) => other is ExtensionInfo;

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) =>
            debugInfo["PluginSqliteConventions"] = "1";
    }
}
