/*
 * Lists catalog actions as flat summaries. The request's binding and intent strings become
 * optional enum filters, the catalog is queried with them and the source, and each match is turned
 * into string fields inside a successful Result.
 */
using ValraVan.Application.Abstractions.Actions;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Implements <see cref="IActionsCommandHandler"/>.
/// Wraps <see cref="IActionCatalog"/> in a typed Result envelope for the MCP tools layer.
/// </summary>
public sealed class ActionsCommandTool : IActionsCommandHandler
{
    private readonly IActionCatalog _catalog;

    public ActionsCommandTool(IActionCatalog catalog)
    {
        // A missing catalog fails at construction instead of on the first request.
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public Task<Result<ActionsListResponse>> HandleAsync(
        ActionsListRequest request, CancellationToken ct = default)
    {
        // Parsing ignores case, and any text that fails to parse, null included, becomes a null
        // filter, so the filter is dropped rather than reported as an error.
        var binding = System.Enum.TryParse<ActionBinding>(request.Binding, ignoreCase: true, out var b) ? b : (ActionBinding?)null;
        var intent  = System.Enum.TryParse<ActionIntent>(request.Intent,   ignoreCase: true, out var i) ? i : (ActionIntent?)null;

        var summaries = _catalog.Query(binding, intent, request.Source)
            .Select(d => new ActionSummary(
                Id:          d.Id,
                Binding:     d.Binding.ToString(),
                Intent:      d.Intent.ToString(),
                Destructive: d.Destructive,
                CostClass:   d.CostClass.ToString(),
                Notifies:    d.Notifies,
                Title:       d.Title))
            .ToList();

        // Success is returned even for an empty list, and the cancellation token is never checked.
        return Task.FromResult(Result<ActionsListResponse>.Success(
            new ActionsListResponse(summaries)));
    }
}
