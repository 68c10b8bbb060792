namespace ValraVan.Workflow.Application.Definitions;

/// <summary>
/// The plugin ids installed on this host, for the action lint's plugin-absence check
/// (<see cref="WorkflowDefinitionActionLinter.Validate"/>).
/// </summary>
public interface IInstalledPlugins
{
    /// <summary>Installed plugin ids, compared ordinally.</summary>
    IReadOnlySet<string> Names { get; }
}
