using ValraVan.Api.Middleware;
using ValraVan.Api.Standalone;
using ValraVan.Hosting;
using ValraVan.MCP.Server.Middleware;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using ValraVan.Storage.Abstractions;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Serilog;
using Swashbuckle.AspNetCore.SwaggerUI;
using System.Threading.RateLimiting;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Registers rate limiting (<see cref="AddValraVanRateLimiting"/>) and
/// composes the HTTP request pipeline (<see cref="UseValraVanPipeline"/>).
/// </summary>
public static class MiddlewarePipelineExtensions
{
    /// <summary>
    /// The global limiter applies to every request; "webhook" and "api" apply only to endpoints
    /// that opt in by name, on top of the global one.
    /// </summary>
    public static void AddValraVanRateLimiting(this IServiceCollection services)
    {
        services.AddRateLimiter(options =>
        {
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                // Partitioning key. Authenticated callers are keyed on a hash of
                // their `sub` claim, so the quota is shared across token
                // rotations; everyone else is keyed on the remote address.
                string partitionKey;
                if (context.User?.Identity?.IsAuthenticated == true)
                {
                    var subClaim = context.User.FindFirst("sub")?.Value;
                    if (subClaim is not null)
                    {
                        var subHash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(subClaim));
                        // Keeps 16 of the 44 Base64 characters of the SHA-256, so the raw subject
                        // never becomes a partition key.
                        partitionKey = Convert.ToBase64String(subHash)[..16];
                    }
                    else
                    {
                        // An authenticated principal without a "sub" claim shares its quota with
                        // everyone else at the same address.
                        partitionKey = context.Connection.RemoteIpAddress?.ToString() ?? "anonymous";
                    }
                }
                else
                {
                    // Every caller with no known remote address shares the single "anonymous"
                    // bucket.
                    partitionKey = context.Connection.RemoteIpAddress?.ToString() ?? "anonymous";
                }

                // Each key gets 100 permits per minute, and up to 10 more requests wait in order
                // for the next window before being rejected.
                return RateLimitPartition.GetFixedWindowLimiter(partitionKey, _ => new FixedWindowRateLimiterOptions
                {
                    PermitLimit = 100,
                    Window = TimeSpan.FromMinutes(1),
                    QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                    QueueLimit = 10
                });
            });

            options.AddFixedWindowLimiter("webhook", opt =>
            {
                opt.PermitLimit = 100;
                opt.Window = TimeSpan.FromMinutes(1);
                opt.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
                opt.QueueLimit = 10;
            });

            options.AddFixedWindowLimiter("api", opt =>
            {
                opt.PermitLimit = 200;
                opt.Window = TimeSpan.FromMinutes(1);
                opt.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
                opt.QueueLimit = 5;
            });

            options.OnRejected = async (context, cancellationToken) =>
            {
                context.HttpContext.Response.StatusCode = 429;
                context.HttpContext.Response.ContentType = "application/problem+json";

                // Falls back to 60 seconds, the window length, when the lease gives no retry hint.
                var retryAfter = context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfterValue)
                    ? retryAfterValue.TotalSeconds
                    : 60;

                var problem = new Microsoft.AspNetCore.Mvc.ProblemDetails
                {
                    Status = 429,
                    Title = "Too Many Requests",
                    Detail = "Rate limit exceeded. Retry after the specified duration."
                };
                // The retry delay goes only in the JSON body, as seconds; no Retry-After header is
                // set.
                problem.Extensions["retryAfter"] = retryAfter;

                await context.HttpContext.Response.WriteAsJsonAsync(problem, cancellationToken);
            };
        });
    }

    /// <summary>
    /// Order matters: the exception handler comes first so it wraps everything after it, and
    /// forwarded headers run before anything that reads the client address or scheme.
    /// </summary>
    public static void UseValraVanPipeline(this WebApplication app)
    {
        // Global exception handler — translates unhandled exceptions into
        // RFC 7807 ProblemDetails.
        app.UseExceptionHandler(exceptionApp =>
        {
            exceptionApp.Run(async context =>
            {
                context.Response.ContentType = "application/problem+json";
                // Null when the handler runs without a captured exception; the 500 path still
                // works then, with code "internal_error".
                var exception = context.Features.Get<IExceptionHandlerFeature>()?.Error;

                // Dedicated 409 for optimistic-concurrency violations so that
                // clients can distinguish "row changed underneath me" from a
                // generic 500.
                if (exception is ConcurrencyException)
                {
                    context.Response.StatusCode = 409;
                    var conflict = new Microsoft.AspNetCore.Mvc.ProblemDetails
                    {
                        Status = 409,
                        Title = "Concurrency conflict",
                        Detail = "The resource was modified by another request. Please retry.",
                        Instance = context.Request.Path
                    };
                    conflict.Extensions["correlationId"] = context.TraceIdentifier;
                    conflict.Extensions["code"] = "concurrency";
                    Log.Warning(exception, "Concurrency conflict (correlation: {CorrelationId})", context.TraceIdentifier);
                    await context.Response.WriteAsJsonAsync(conflict);
                    return;
                }

                // Security: Use generic error response in production
                context.Response.StatusCode = 500;
                var problem = new Microsoft.AspNetCore.Mvc.ProblemDetails
                {
                    Status = 500,
                    Title = "An unexpected error occurred",
                    Instance = context.Request.Path
                };

                // Only include exception details in development
                if (app.Environment.IsDevelopment())
                {
                    problem.Detail = exception?.Message;
                }

                // Always include the correlation id so the caller can match the
                // failure with a log entry.
                var correlationId = context.TraceIdentifier;
                problem.Extensions["correlationId"] = correlationId;
                // A DomainException supplies its own code, though it is still answered with status
                // 500.
                problem.Extensions["code"] = exception is DomainException de ? de.Code : "internal_error";

                Log.Error(exception, "Unhandled exception (correlation: {CorrelationId})", correlationId);

                try
                {
                    // If writing JSON fails, the catch still gives the caller the correlation id
                    // as plain text.
                    await context.Response.WriteAsJsonAsync(problem);
                }
                catch
                {
                    context.Response.ContentType = "text/plain";
                    await context.Response.WriteAsync($"Internal Server Error. Correlation ID: {correlationId}");
                }
            });
        });

        // Swagger in development
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "ValraVan API v1");
            });
        }

        // Configure forwarded headers to trust reverse proxy
        var forwardedHeadersOptions = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
        };

        // In Development and Staging environments, trust all proxies since containers get dynamic IPs
        // In Production, only trust explicitly configured known proxies
        if (app.Environment.IsDevelopment() || app.Environment.IsStaging())
        {
            // Emptying both lists makes forwarded headers trusted from any sender; in other
            // environments only the framework's default known proxies are trusted.
            forwardedHeadersOptions.KnownIPNetworks.Clear();
            forwardedHeadersOptions.KnownProxies.Clear();
        }

        // Runs before the rate limiter, so the address used for partitioning is the forwarded
        // client address, not the proxy's.
        app.UseForwardedHeaders(forwardedHeadersOptions);

        // Local-edition access gate, mounted only when the security posture
        // asks for it.
        if (SecurityPosture.LocalAccessGateFor(app.Configuration))
        {
            app.UseMiddleware<StandaloneLocalAccessMiddleware>();
            // The browser's way in: the gate turns ?token= into its session cookie.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                var tokenPath = app.Services.GetRequiredService<ValraVan.MCP.Server.Standalone.StandaloneMcpLoopbackAuthenticator>().TokenPath;
                var url = app.Urls.FirstOrDefault() ?? "http://127.0.0.1";
                Log.Information("Standalone: open {Url}/?token={Token} in a browser", url.TrimEnd('/'),
                    Uri.EscapeDataString(File.ReadAllText(tokenPath).Trim()));
            });
        }

        // Serve static files
        app.UseStaticFiles();

        // Bridge downloads served at /bridge-downloads/* from the
        // bridge-downloads directory in the content root.
        var bridgePath = Path.Combine(app.Environment.ContentRootPath, "bridge-downloads");
        // Only mounted if the directory exists at startup; one created later is not served until
        // restart.
        if (Directory.Exists(bridgePath))
        {
            var provider = new FileExtensionContentTypeProvider();
            // These extensions are unknown to the default provider, and with unknown types
            // switched off, signature and checksum files would otherwise return 404.
            provider.Mappings[".sig"] = "text/plain";
            provider.Mappings[".sha256"] = "text/plain";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(bridgePath),
                RequestPath = "/bridge-downloads",
                ServeUnknownFileTypes = false,
                ContentTypeProvider = provider
            });
        }

        // Plugin delivery artifacts served read-only at /plugin-artifacts/**,
        // overridable via PluginDelivery:ArtifactRoot.
        var pluginArtifactRoot = app.Configuration["PluginDelivery:ArtifactRoot"]
                                 ?? "/app/plugin-artifacts";
        // With no configured root, the fixed path "/app/plugin-artifacts" is used, and the mount
        // is skipped if it is absent.
        if (Directory.Exists(pluginArtifactRoot))
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(pluginArtifactRoot),
                RequestPath = "/plugin-artifacts",
                // Extensionless files are served with the octet-stream default.
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream"
            });
        }

        app.UseSecurityHeaders();

        // Request logging
        app.UseSerilogRequestLogging();

        // CORS + WebSocket negotiation.
        app.UseCors();
        app.UseWebSockets();

        // Dev-only diagnostic middleware for the request's auth state.
        app.UseAuthDiagnostics();

        // Healthcheck bypass. When the inbound path is /health/live or
        // /health/ready, the matched endpoint's RequestDelegate is invoked
        // directly, short-circuiting the authentication and authorization
        // middleware that follows.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;

            if (path.StartsWithSegments("/health/live")
             || path.StartsWithSegments("/health/ready"))
            {
                // The endpoint is already selected here by routing, so invoking its delegate
                // directly skips authentication, rate limiting, tenant resolution and authorization
                // for health probes.
                var endpoint = context.GetEndpoint();
                if (endpoint?.RequestDelegate is { } rd)
                {
                    await rd(context);
                    return;
                }
            }

            // Any other path, or a health path with no matched endpoint, continues down the normal
            // pipeline.
            await next();
        });

        // OAuth discovery middleware ahead of UseAuthentication, unless the
        // identity driver runs with a single principal.
        if (!IdentityDriver.IsSinglePrincipal(app.Configuration))
        {
            app.UseMiddleware<OAuthDiscoveryMiddleware>();
        }

        // Authentication must come before tenant resolution and authorization, which read the
        // signed-in user.
        app.UseAuthentication();
        // Placed after the static-file middleware, so static downloads are not counted against any
        // quota, and after authentication, so signed-in callers are keyed on their subject.
        app.UseRateLimiter();
        app.UseTenantResolution();
        app.UseAuthorization();
    }
}
