using ValraVan.Domain.Entities;
using ValraVan.Infrastructure.MultiTenant;
using Microsoft.Extensions.Hosting;

namespace ValraVan.Api.Middleware;

/// <summary>
/// Middleware que resolve o tenant baseado no hostname da requisição
/// e armazena no ITenantContext para uso posterior
/// </summary>
public class TenantResolutionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<TenantResolutionMiddleware> _logger;

    public TenantResolutionMiddleware(
        RequestDelegate next,
        ILogger<TenantResolutionMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(
        HttpContext context,
        TenantResolver tenantResolver,
        ITenantContext tenantContext,
        IHostEnvironment hostEnvironment)
    {
        // NOTA: Não usar [FromServices] aqui porque middleware roda por request
        // e precisa do tenant resolver baseado no hostname atual

        // Skip para health check, swagger, e arquivos estáticos do Blazor
        var path = context.Request.Path;
        // Matching is by whole segment and ignores case: "/health/ready" is skipped but "/healthz"
        // is not. Skipped requests run with no tenant set.
        if (path.StartsWithSegments("/health", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/swagger", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/_framework", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/_content", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/_blazor/negotiate", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/_blazor/initializers", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/_blazor/disconnect", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/lib", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWithSegments("/auth", StringComparison.OrdinalIgnoreCase) ||
            HasStaticFileExtension(path))
        {
            await _next(context);
            return;
        }

        // The finally clears the tenant even if resolution or later middleware throws, so it does
        // not stay set past this request.
        try
        {
            // Resolve o tenant baseado no hostname
            var tenant = await tenantResolver.ResolveAsync(context, context.RequestAborted);

            // A null tenant is not rejected; the request continues with no tenant set.
            if (tenant != null)
            {
                // Armazena no contexto para uso nos serviços
                tenantContext.SetCurrent(tenant);

                _logger.LogDebug(
                    "Tenant context set: {TenantId} ({TenantName})",
                    tenant.TenantId,
                    tenant.TenantName);

                // Adiciona tenant ID nos headers de resposta (útil para debugging)
                if (hostEnvironment.IsDevelopment())
                {
                    // Headers are read-only once the response starts, so they are written in
                    // OnStarting. The callback uses the captured tenant, not the context cleared
                    // in finally.
                    context.Response.OnStarting(() =>
                    {
                        context.Response.Headers["X-Tenant-Id"] = tenant.TenantId;
                        context.Response.Headers["X-Tenant-Database"] = tenant.DatabaseName;
                        return Task.CompletedTask;
                    });
                }
            }

            await _next(context);
        }
        finally
        {
            // Limpa o contexto ao final da request
            tenantContext.SetCurrent(null);
        }
    }

    /// <summary>
    /// Checks if the path has a known static file extension that should bypass the tenant pipeline.
    /// </summary>
    private static bool HasStaticFileExtension(PathString path)
    {
        // A path with no value never counts as a static file.
        var value = path.Value;
        if (value is null) return false;
        // Only the suffix is checked, so "/api/report.js" also bypasses tenant resolution.
        return value.EndsWith(".css", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".map", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".woff", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith(".ico", StringComparison.OrdinalIgnoreCase);
    }
}
