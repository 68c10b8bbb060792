namespace ValraVan.UI.Abstractions.Services;

/// <summary>The plugin detail page's service: detail read, settings writes, credential test and
/// webhook management in one.</summary>
public interface IUiPluginDetailService
    : IUiPluginDetailReader, IUiPluginSettingsWriter, IUiPluginCredentialTester, IUiPluginWebhooks
{
}
