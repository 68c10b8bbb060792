/*
 * Holds optional tenant, definition, status and node filters plus paging values, defaulting to 50
 * items from offset 0.
 */
namespace ValraVan.Workflow.Abstractions;

public sealed record WorkflowQuery(
    string?           TenantId      = null,
    string?           DefinitionKey = null,
    WorkflowStatus?   Status        = null,
    string?           Node          = null,
    int               Limit         = 50,
    int               Offset        = 0)
{
    /// <summary>
    /// Declared upper bound for Limit.
    /// </summary>
    public const int MaxLimit = 100;
}
