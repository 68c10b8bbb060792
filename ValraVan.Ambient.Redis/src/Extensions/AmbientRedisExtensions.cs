using ValraVan.Ambient.DataSource;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace ValraVan.Ambient.Redis.Extensions;

/// <summary>
/// Dependency injection extensions for Ambient Redis cache backend.
/// </summary>
public static class AmbientRedisExtensions
{
    /// <summary>
    /// Adds Redis cache storage backend to Ambient,
    /// unless a cache backend is already registered.
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configure">Configure Redis options</param>
    /// <returns>Service collection for chaining</returns>
    /// <example>
    /// <code>
    ///services.AddAmbientRedisCache(options =>
    ///{
    ///    options.ConnectionString = "localhost:6379";
    ///    options.DefaultTtl = TimeSpan.FromMinutes(5);
    ///    options.KeyPrefix = "myapp";
    ///});
    /// </code>
    /// </example>
    public static IServiceCollection AddAmbientRedisCache(
        this IServiceCollection services,
        Action<RedisCacheOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        
        // The backend reads options through IOptions at resolve time, while the connection below
        // uses its own copy. Later Configure calls therefore reach the backend but not the
        // connection settings.
        services.Configure(configure);
        
        // Create options for connection
        var options = new RedisCacheOptions();
        // The delegate runs here as well as in the options pipeline, so it should have no side
        // effects beyond setting values.
        configure(options);
        
        // The connection is made lazily, on first resolve of this keyed service, and it blocks
        // while connecting. With AbortOnConnectFail false, an unreachable server still yields a
        // multiplexer that keeps retrying.
        services.AddKeyedSingleton<IConnectionMultiplexer>("ambient", (sp, key) =>
        {
            var config = ConfigurationOptions.Parse(options.ConnectionString);
            config.AbortOnConnectFail = options.AbortOnConnectFail;
            config.ConnectTimeout = options.ConnectTimeoutMs;
            config.SyncTimeout = options.SyncTimeoutMs;
            config.Ssl = options.UseSsl;
            config.DefaultDatabase = options.Database;
            return ConnectionMultiplexer.Connect(config);
        });
        
        // Register ICacheStorageBackend
        services.TryAddSingleton<ICacheStorageBackend>(sp =>
        {
            var redis = sp.GetRequiredKeyedService<IConnectionMultiplexer>("ambient");
            var optionsSnapshot = sp.GetRequiredService<IOptions<RedisCacheOptions>>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RedisCacheBackend>>();
            return new RedisCacheBackend(redis, optionsSnapshot, logger);
        });
        
        return services;
    }
    
    /// <summary>
    /// Adds Redis cache storage backend with custom connection multiplexer.
    /// </summary>
    public static IServiceCollection AddAmbientRedisCache(
        this IServiceCollection services,
        IConnectionMultiplexer connectionMultiplexer,
        Action<RedisCacheOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(connectionMultiplexer);
        
        if (configure != null)
        {
            services.Configure(configure);
        }
        else
        {
            // This ensures IOptions<RedisCacheOptions> can be resolved, giving default values when
            // no configure is passed.
            services.Configure<RedisCacheOptions>(_ => { });
        }
        
        // The instance is registered as-is. The options' connection settings are not applied to
        // it, only Database, KeyPrefix and InstanceName are used.
        services.AddKeyedSingleton<IConnectionMultiplexer>("ambient", connectionMultiplexer);
        
        services.TryAddSingleton<ICacheStorageBackend>(sp =>
        {
            var redis = sp.GetRequiredKeyedService<IConnectionMultiplexer>("ambient");
            var options = sp.GetRequiredService<IOptions<RedisCacheOptions>>();
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RedisCacheBackend>>();
            return new RedisCacheBackend(redis, options, logger);
        });
        
        return services;
    }
    
    /// <summary>
    /// Adds Redis cache storage backend with connection string.
    /// </summary>
    public static IServiceCollection AddAmbientRedisCache(
        this IServiceCollection services,
        string connectionString,
        Action<RedisCacheOptions>? configure = null)
    {
        // This goes through the delegate overload. The connection string is set first, so
        // configure can still override it.
        return services.AddAmbientRedisCache(options =>
        {
            options.ConnectionString = connectionString;
            configure?.Invoke(options);
        });
    }
}
