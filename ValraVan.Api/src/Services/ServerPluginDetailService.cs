using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiPluginDetailService"/>.
///
/// Implements the split halves, each delegating to the implementation the host wires:
/// the detail read goes to <see cref="IUiPluginDetailReader"/>, the settings, credential and
/// operation-consent writes to <see cref="IUiPluginSettingsWriter"/>, the credential test to
/// <see cref="IUiPluginCredentialTester"/> and the webhook calls to <see cref="IUiPluginWebhooks"/>.
/// </summary>
public sealed class ServerPluginDetailService : IUiPluginDetailService
{
    /// <summary>
    /// Each dependency serves one slice of the detail interface; there is no shared state between
    /// them.
    /// </summary>
    private readonly IUiPluginDetailReader _reader;
    private readonly IUiPluginSettingsWriter _settings;
    private readonly IUiPluginCredentialTester _tester;
    private readonly IUiPluginWebhooks _webhooks;

    public ServerPluginDetailService(
        IUiPluginDetailReader reader,
        IUiPluginSettingsWriter settings,
        IUiPluginCredentialTester tester,
        IUiPluginWebhooks webhooks)
    {
        _reader = reader;
        _settings = settings;
        _tester = tester;
        _webhooks = webhooks;
    }

    /// <summary>
    /// Pure pass-through: no validation or key normalisation happens here, so pluginKey reaches the
    /// reader exactly as the route supplied it.
    /// </summary>
    public Task<UiPluginDetail> GetDetailAsync(string pluginKey, CancellationToken ct = default)
        => _reader.GetDetailAsync(pluginKey, ct);

    /// <summary>
    /// The three writes all go to the settings writer and return its string result unchanged.
    /// </summary>
    public Task<string> SaveConfigAsync(UiSaveConfigRequest request, CancellationToken ct = default)
        => _settings.SaveConfigAsync(request, ct);

    public Task<string> SaveCredentialsAsync(UiSaveCredentialsRequest request, CancellationToken ct = default)
        => _settings.SaveCredentialsAsync(request, ct);

    public Task<string> SetOperationConsentAsync(UiSetOperationConsentRequest request, CancellationToken ct = default)
        => _settings.SetOperationConsentAsync(request, ct);

    /// <summary>
    /// Credential testing is kept apart from the writers, so a test never saves anything through
    /// this class.
    /// </summary>
    public Task<UiPluginCredentialTestResult> TestCredentialsAsync(string pluginKey, CancellationToken ct = default)
        => _tester.TestCredentialsAsync(pluginKey, ct);

    /// <summary>
    /// Webhook listing and generation share one implementation; failures propagate to the caller
    /// as-is.
    /// </summary>
    public Task<IReadOnlyList<UiWebhookRegistrationView>> GetWebhooksAsync(string pluginKey, CancellationToken ct = default)
        => _webhooks.GetWebhooksAsync(pluginKey, ct);

    public Task<UiWebhookGenerateResult> GenerateWebhookAsync(string pluginKey, CancellationToken ct = default)
        => _webhooks.GenerateWebhookAsync(pluginKey, ct);
}
