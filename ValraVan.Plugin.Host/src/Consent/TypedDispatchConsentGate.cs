/*
 * Runs the host-side checks before a typed command is dispatched, in a fixed order: plugin enabled
 * state, manifest lookup, then ConsentMiddleware. The enforcement flag is read once from options
 * and is false when no options are registered. In non-enforcing mode the middleware runs with
 * evaluateOnly set, and the filtered catch turns a denial into a warning so dispatch continues.
 */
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
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        _loader = loader ?? throw new ArgumentNullException(nameof(loader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _state = state;
        // Missing options leave enforcement off, so denials are only logged.
        _enforce = options?.Value.Enforce ?? false;
    }

    public bool Enforce => _enforce;

    /// <summary>
    /// Checks a typed command before it runs: a disabled plugin throws
    /// <see cref="Abstractions.Dispatch.PluginDisabledException"/>; a consent denial throws
    /// <see cref="Abstractions.Dispatch.PluginConsentException"/> when <see cref="Enforce"/> is on,
    /// and is only logged otherwise (a tenant halt always throws).
    /// </summary>
    public async Task EnforceAsync(
        string pluginName,
        string operation,
        string? userId,
        string? correlationId = null,
        CancellationToken ct = default,
        string? tenantId = null,
        CallerChannel callerChannel = CallerChannel.User)
    {
        // This check sits outside the try, so a disabled plugin throws even when enforcement is
        // off. With no state service registered it is skipped entirely.
        if (_state is not null && !await _state.IsEnabledAsync(pluginName, ct).ConfigureAwait(false))
            throw new Abstractions.Dispatch.PluginDisabledException(pluginName);

        // The catch below swallows PluginConsentException only when not enforcing and the code is
        // not TENANT_HALTED; any other exception type passes through unchanged.
        try
        {
            // A missing manifest is reported as a PluginConsentException with code
            // CONSENT_NO_MANIFEST inside the try. In non-enforcing mode it is therefore logged and
            // the command proceeds.
            var manifest = _loader.GetManifest(pluginName)
                ?? throw new Abstractions.Dispatch.PluginConsentException(pluginName, operation, "CONSENT_NO_MANIFEST",
                    $"No manifest found for plugin '{pluginName}'; consent cannot be evaluated.");

            // evaluateOnly is the inverse of Enforce, so the middleware evaluates without blocking
            // whenever enforcement is off.
            await _consent.EnsureConsentAsync(pluginName, operation, manifest, ct,
                userId, correlationId, tenantId, callerChannel, evaluateOnly: !_enforce).ConfigureAwait(false);
        }
        catch (Abstractions.Dispatch.PluginConsentException ex) when (!_enforce && ex.ErrorCode != "TENANT_HALTED")
        {
            _logger.LogWarning(
                "Consent (not enforced) would block {Plugin}.{Operation}: {Code} {Message}",
                pluginName, operation, ex.ErrorCode, ex.Message);
        }
    }
}
