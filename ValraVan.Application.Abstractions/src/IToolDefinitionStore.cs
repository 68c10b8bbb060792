/*
 * Tool definition records: create one and get a string id back, find by name, list by optional
 * category with 10 by default, and bump usage by tool id.
 */
namespace ValraVan.Application.Abstractions;

public interface IToolDefinitionStore
{
    Task<string> CreateAsync(ToolDefinitionRecord record, CancellationToken ct = default);
    Task<ToolDefinitionRecord> FindByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<ToolDefinitionRecord>> ListAsync(string category = null, int limit = 10, CancellationToken ct = default);
    Task IncrementUsageAsync(string toolId, CancellationToken ct = default);
}
