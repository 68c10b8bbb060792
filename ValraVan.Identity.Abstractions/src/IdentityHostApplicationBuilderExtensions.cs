/*
 * Wraps the host builder's services and configuration in an IdentityBuilder, runs the caller's
 * configure callback on it, and returns the same host builder for chaining.
 */
using Microsoft.Extensions.Hosting;

namespace ValraVan.Identity.Abstractions;

public static class IdentityHostApplicationBuilderExtensions
{
    public static IHostApplicationBuilder AddIdentity(
        this IHostApplicationBuilder builder,
        Action<IdentityBuilder> configure)
    {
        var identityBuilder = new IdentityBuilder(builder.Services, builder.Configuration);
        configure(identityBuilder);
        return builder;
    }
}
