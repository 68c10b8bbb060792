/*
 * Settings for the semantic backend, bound through the options pattern; the defaults below apply
 * to any property that the AddAmbientQdrant configure action leaves unset.
 */
namespace ValraVan.Ambient.Qdrant;

public class QdrantSemanticOptions
{
    public string TenantCollectionPattern { get; set; } = null!;

    public string DefaultCollection { get; set; } = "entities";

    public float ScoreThreshold { get; set; } = 0.7f;

    public int DefaultLimit { get; set; } = 10;

    public int VectorDimension { get; set; } = 768;

    public bool AutoCreateCollections { get; set; } = true;

    public bool IncludePayload { get; set; } = true;
}
