using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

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
