/*
 * Registers the GFS3 storage provider in a StorageBuilder's service collection. Options come
 * either from a delegate or from a configuration section. One shared S3 client is built from them
 * when it is first resolved, and the blob store, factory and events services are added as
 * singletons on top of that client. The configuration overload only wraps the delegate overload.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using System;


namespace ValraVan.Storage.GFS3.Extensions;

public static class GFS3BuilderExtensions
{
    public static StorageBuilder UseGFS3(
        this StorageBuilder builder,
        Action<GFS3Options> configure)
    {
        // Register GFS3Options with options pattern
        builder.Services.Configure(configure);


        // The client is built once, on first resolution, so options must be configured before
        // then. ForcePathStyle puts the bucket in the URL path instead of the host name.
        builder.Services.AddSingleton<IAmazonS3>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<GFS3Options>>().Value;

            var config = new AmazonS3Config
            {
                ServiceURL = options.Endpoint,
                ForcePathStyle = true,
                UseHttp = !options.UseSSL,
                Timeout = TimeSpan.FromSeconds(options.RequestTimeoutSeconds)
            };
            // Region defaults to us-east-1, so the signing region is set unless configuration sets
            // it blank.
            if (!string.IsNullOrWhiteSpace(options.Region))
            {
                config.AuthenticationRegion = options.Region;
            }

            var c = new AmazonS3Client(
            new BasicAWSCredentials(options.AccessKey, options.SecretKey),
            config);
            return c;
        });

        // Register GFS3 services
        builder.Services.AddSingleton<IBlobStore, GFS3BlobStore>();
        builder.Services.AddSingleton<IGFS3BlobFactory, GFS3BlobFactory>();
        builder.Services.AddSingleton<StorageInfrastructureEvents>();
        // Resolves the concrete singleton so that both service types share one events instance.
        builder.Services.AddSingleton<IStorageInfrastructureEvents>(sp =>
            sp.GetRequiredService<StorageInfrastructureEvents>());
        return builder;
    }
    public static StorageBuilder UseGFS3(
        this StorageBuilder builder,
        IConfiguration configuration,
        string sectionName = "GFS3")
    {
        // Use the other UseGFS3 method with configuration binding
        return builder.UseGFS3(options => configuration.GetSection(sectionName).Bind(options));
    }
}
