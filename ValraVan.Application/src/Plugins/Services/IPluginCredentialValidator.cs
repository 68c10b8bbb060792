using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Checks supplied credential values against the manifest's declared credential fields; an empty
/// result means the values are valid.
/// </summary>
public interface IPluginCredentialValidator
{
    /// <summary>
    /// Returns a list of validation errors for the supplied values against the manifest's
    /// auth.credential_fields[] schema. Empty list = valid.
    /// </summary>
    IReadOnlyList<string> Validate(
        PluginManifest manifest,
        IReadOnlyDictionary<string, string> values,
        IReadOnlySet<string>? existingKeys = null);
}
