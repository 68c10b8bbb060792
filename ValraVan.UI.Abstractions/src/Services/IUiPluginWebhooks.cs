namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Plugin-scoped webhook secret management. Tenant comes from UiScopeResolver
/// inside the implementation; no tenant parameters here.
/// </summary>
public interface IUiPluginWebhooks
{
    /// <summary>
    /// No tenant parameter: the implementation scopes the rows to the active tenant, so one plugin
    /// key can show different rows per tenant.
    /// </summary>
    Task<IReadOnlyList<UiWebhookRegistrationView>> GetWebhooksAsync(
        string pluginKey,
        CancellationToken ct = default);

    /// <summary>
    /// The returned Secret is shown once and cannot be fetched again, so the screen must display it
    /// immediately; failures set Success false with Error.
    /// </summary>
    Task<UiWebhookGenerateResult> GenerateWebhookAsync(
        string pluginKey,
        CancellationToken ct = default);
}
