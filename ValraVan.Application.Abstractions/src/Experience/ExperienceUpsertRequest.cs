/*
 * Holds the data for one experience entry: a required key and required text fields, plus an
 * optional narrative, tags, and parent and child keys.
 */
namespace ValraVan.Application.Abstractions.Experience;

public sealed class ExperienceUpsertRequest
{
    public required string EntityKey { get; init; }
    public required string Title { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }
    public required string Problem { get; init; }
    public required string Solution { get; init; }
    public required string Outcome { get; init; }
    public string? EventNarrative { get; init; }
    public IReadOnlyList<string>? Tags { get; init; }
    public string? ParentEntityKey { get; init; }
    public IReadOnlyList<string>? ChildEntityKeys { get; init; }
    /// <summary>
    /// Unlike the required members, CreatedBy may be left out of an object initializer and then
    /// reads "system".
    /// </summary>
    public string CreatedBy { get; init; } = "system";
}
