using ValraVan.Plugin.Abstractions.UI;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.UI;

/// <summary>
/// Single point that turns a plugin's optional self-health predicate into a
/// PageVisibility decision, so the verdict on "can this user see this page"
/// stays consistent regardless of surface.
///
/// Throws are contained: a thrown predicate produces Unhealthy with the
/// exception type and message as the reason rather than failing the caller.
/// Operators see the failure as a visible nav item rather than silent
/// disappearance.
/// </summary>
public sealed class PluginPageVisibilityResolver
{
    private readonly Microsoft.Extensions.Logging.ILogger<PluginPageVisibilityResolver>? _logger;

    public PluginPageVisibilityResolver(Microsoft.Extensions.Logging.ILogger<PluginPageVisibilityResolver>? logger = null)
    {
        _logger = logger;
    }

    public async ValueTask<PageVisibility> ResolveAsync(PluginPageDefinition page, PluginPageContext context)
    {
        // With no predicate the page is always Visible and carries no reason.
        if (page.VisibilityFor is null)
            return new PageVisibility(PageState.Visible, null, null, null);

        try
        {
            // A predicate that returns normally is passed through unchanged, whatever state it
            // reports.
            return await page.VisibilityFor(context);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Treat a thrown predicate as Unhealthy with the exception in the
            // reason. OperationCanceledException still propagates so request
            // cancellation behaves normally.
            _logger?.LogWarning(ex, "VisibilityFor predicate threw for plugin page {PageKey}; treating as Unhealthy", page.Key);
            // The reason text holds only the exception type name and message, for example
            // "VisibilityFor predicate threw: TimeoutException: ...".
            return new PageVisibility(
                PageState.Unhealthy,
                $"VisibilityFor predicate threw: {ex.GetType().Name}: {ex.Message}",
                null,
                null);
        }
    }
}
