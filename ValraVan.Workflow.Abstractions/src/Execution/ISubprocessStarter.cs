namespace ValraVan.Workflow.Abstractions.Execution;

/// <summary>Starts a child workflow execution (fire-and-track).</summary>
public interface ISubprocessStarter
{
    /// <summary>Returns the child execution id.</summary>
    Task<string> StartAsync(SubprocessRequest request, CancellationToken ct = default);
}
