using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.Plugin.Host;
using Microsoft.Extensions.Logging;

namespace ValraVan.Plugin.Host.Consent;

/// <summary>
/// Host consent gate for the typed-dispatch lane. Whether denials are
/// enforced follows <see cref="PluginConsentEnforcementOptions.Enforce"/>.
/// </summary>
public sealed class TypedDispatchConsentGate
{
    private readonly ConsentMiddleware _consent;
    private readonly IPluginLoader _loader;
    private readonly Microsoft.Extensions.Logging.ILogger<TypedDispatchConsentGate> _logger;
    private readonly Application.Interfaces.IPluginStateService? _state;
    private readonly bool _enforce;

    public TypedDispatchConsentGate(
        ConsentMiddleware consent,
        IPluginLoader loader,
        Microsoft.Extensions.Logging.ILogger<TypedDispatchConsentGate> logger,
        Microsoft.Extensions.Options.IOptions<PluginConsentEnforcementOptions>? options = null,
        Application.Interfaces.IPluginStateService? state = null)
    {
        // Loader, consent and logger are required; state is optional and may stay null.
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _state = state;
        // With no options registered enforcement is off, so denials are only logged, matching the
        // Enforce default.
        _enforce = options?.Value.Enforce ?? false;
    }

    /// <summary>
    /// Exposes the value captured at construction; later option changes are not picked up.
    /// </summary>
    public bool Enforce => _enforce;
}
