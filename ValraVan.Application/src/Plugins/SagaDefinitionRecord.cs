using System.Text.Json;

namespace ValraVan.Application.Plugins;

/// <summary>
/// One versioned saga-definition row in its repository-facing shape.
/// Keeping both the structured columns (<see cref="Name"/>, <see cref="Description"/>) and the canonical
/// <see cref="Json"/> document on the record means callers do not have to expose the
/// <c>ValraVan.Taxonomy.Abstractions.DataDocument</c> shape at the repository boundary.
/// </summary>
/// <param name="TenantId">Owning tenant.</param>
/// <param name="SagaId">Saga identity.</param>
/// <param name="Version">Definition version.</param>
/// <param name="Name">Display name.</param>
/// <param name="Description">Optional human-readable description.</param>
/// <param name="Json">Canonical camelCase saga definition JSON document.</param>
public sealed record SagaDefinitionRecord(
    string TenantId,
    string SagaId,
    int Version,
    string Name,
    string? Description,
    string Json)
{
    /// <summary>
    /// Reconstructs the structured columns from the canonical <paramref name="json"/> document, so a caller
    /// holding only the JSON does not have to re-parse name/description itself. Requires <c>sagaId</c>
    /// (camelCase) to be present and non-empty; <c>name</c> falls back to the saga id and <c>version</c>
    /// defaults to <c>1</c> when absent. This does not run any structural validation of the definition,
    /// so callers should validate the definition first.
    /// </summary>
    public static SagaDefinitionRecord FromJson(string tenantId, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;

        // Lookups are case-sensitive, so a PascalCase "SagaId" counts as missing, and a root that
        // is not an object makes TryGetProperty throw.
        string sagaId = root.TryGetProperty("sagaId", out JsonElement sagaIdElement)
            && sagaIdElement.ValueKind == JsonValueKind.String
                ? sagaIdElement.GetString()!
                : null!;
        // A non-string id, such as a number or JSON null, and a whitespace-only id are rejected
        // here too.
        if (string.IsNullOrWhiteSpace(sagaId))
        {
            throw new ArgumentException("saga definition JSON requires a non-empty 'sagaId'.", nameof(json));
        }

        // Only a JSON number is read, so a quoted "2" yields 1, while 1.5 or a value outside int
        // range makes GetInt32 throw FormatException.
        int version = root.TryGetProperty("version", out JsonElement versionElement)
            && versionElement.ValueKind == JsonValueKind.Number
                ? versionElement.GetInt32()
                : 1;
        // Only an absent or non-string name falls back to the id; an empty string is kept.
        string name = root.TryGetProperty("name", out JsonElement nameElement)
            && nameElement.ValueKind == JsonValueKind.String
                ? nameElement.GetString()!
                : sagaId;
        string? description = root.TryGetProperty("description", out JsonElement descriptionElement)
            && descriptionElement.ValueKind == JsonValueKind.String
                ? descriptionElement.GetString()
                : null;

        // The input text is stored unchanged, not re-serialized.
        return new SagaDefinitionRecord(tenantId, sagaId, version, name, description, json);
    }
}
