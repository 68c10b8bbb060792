namespace ValraVan.UI.Abstractions.Services;

/// <summary>Tests stored credentials by fetching the plugin's live connection health (and coarse scopes).</summary>
public interface IUiPluginCredentialTester
{
    /// <summary>
    /// Performs a live call to the plugin, so the result reflects current connectivity rather than
    /// stored state.
    /// </summary>
    Task<UiPluginCredentialTestResult> TestCredentialsAsync(string pluginKey, CancellationToken ct = default);
}
