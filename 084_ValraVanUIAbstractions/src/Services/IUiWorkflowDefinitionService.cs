using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>View-model for one workflow-definition summary row.</summary>
public record UiWorkflowDefinitionRow(
    string Key,
    int LatestPublishedVersion,
    IReadOnlyList<int> PublishedVersions);

/// <summary>Detail view for one workflow definition — raw document JSON plus the
/// declared status contract and, when present, the source graph.</summary>
public record UiWorkflowDefinitionDetail(
    string Key,
    int Version,
    string DefinitionJson,
    IReadOnlyList<string> StatusVocabulary,
    JsonElement? SourceGraph);

/// <summary>Outcome of a retire (unpublish) request.</summary>
public record UiWorkflowRetireResult(bool Success, string? Error, bool HadDefinitions);

/// <summary>
/// Workflow-definition management: list, load one, unpublish, and publish.
/// </summary>
public interface IUiWorkflowDefinitionService
{
    /// <summary>Every workflow definition with its published versions.</summary>
    Task<IReadOnlyList<UiWorkflowDefinitionRow>> ListAsync(CancellationToken ct = default);

    /// <summary>One definition as detail.</summary>
    Task<UiWorkflowDefinitionDetail?> GetAsync(string key, CancellationToken ct = default);

    /// <summary>Unpublishes (retires) a definition.</summary>
    Task<UiWorkflowRetireResult> RetireAsync(string key, CancellationToken ct = default);

    /// <summary>Publishes source JSON, optionally with a status vocabulary as its status contract.</summary>
    Task<UiWorkflowPublishResult> PublishAsync(
        string definitionJson,
        IReadOnlyList<string>? statusVocabulary = null,
        CancellationToken ct = default);
}
