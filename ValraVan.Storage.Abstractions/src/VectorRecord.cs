/*
 * Holds one vector together with its identifier and key-value metadata.
 */
namespace ValraVan.Storage.Abstractions
{
    public record VectorRecord
    {
        /// <summary>
        /// Each record created without an Id gets a new random GUID string.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString();

        public float[] Vector { get; init; } = Array.Empty<float>();

        public IDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
    }
}
