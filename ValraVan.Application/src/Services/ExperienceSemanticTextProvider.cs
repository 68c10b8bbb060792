using ValraVan.AI.Embeddings;
using ValraVan.Domain.Aggregates;

namespace ValraVan.Application.Services;

/// <summary>
/// Extracts semantic text from Experience entities for embedding generation.
/// Concatenates title, description, problem, solution, tags, and category —
/// the fields most relevant to vector similarity search.
/// </summary>
public sealed class ExperienceSemanticTextProvider : ISemanticTextProvider<Experience>
{
    /// <inheritdoc />
    public string ExtractSemanticText(Experience entity)
    {
        // Fields are added in a fixed order: title, description, problem, solution, tags,
        // category. Blank fields are skipped, so no empty lines are produced. Changing the order
        // changes the embedding text, which means stored vectors would need re-embedding to stay
        // comparable.
        var parts = new List<string>(6);

        if (!string.IsNullOrWhiteSpace(entity.Title))
            parts.Add(entity.Title);

        if (!string.IsNullOrWhiteSpace(entity.Description))
            parts.Add(entity.Description);

        if (!string.IsNullOrWhiteSpace(entity.Problem))
            parts.Add(entity.Problem);

        if (!string.IsNullOrWhiteSpace(entity.Solution))
            parts.Add(entity.Solution);

        // Tags are joined into one line, for example ["db", "retry"] becomes "db, retry".
        if (entity.Tags.Count > 0)
            parts.Add(string.Join(", ", entity.Tags));

        if (!string.IsNullOrWhiteSpace(entity.Category))
            parts.Add(entity.Category);

        // If every field is blank, this returns an empty string.
        return string.Join("\n", parts);
    }
}
