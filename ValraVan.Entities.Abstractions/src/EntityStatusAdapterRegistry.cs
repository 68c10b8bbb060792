/*
 * Indexes status adapters by key once at construction, rejecting duplicate keys, then serves
 * exact-key lookups from that fixed map.
 */
namespace ValraVan.Entities.Abstractions
{
    /// <summary>Immutable registry of adapters keyed by AdapterKey.</summary>
    public sealed class EntityStatusAdapterRegistry : IEntityStatusAdapterRegistry
    {
        private readonly Dictionary<string, IEntityStatusAdapter> _byKey;

        public EntityStatusAdapterRegistry(IEnumerable<IEntityStatusAdapter> adapters)
        {
            ArgumentNullException.ThrowIfNull(adapters);

            // Keys compare ordinally, so "Order" and "order" are distinct adapters.
            var dict = new Dictionary<string, IEntityStatusAdapter>(StringComparer.Ordinal);
            foreach (var a in adapters)
            {
                // A repeated key aborts construction, naming the types of both adapters.
                if (!dict.TryAdd(a.AdapterKey, a))
                    throw new InvalidOperationException(
                        $"Two status adapters registered for key '{a.AdapterKey}': {dict[a.AdapterKey].GetType().Name} and {a.GetType().Name}.");
            }
            _byKey = dict;
        }

        /// <summary>
        /// Unregistered keys return null instead of throwing.
        /// </summary>
        public IEntityStatusAdapter? Get(string adapterKey) =>
            _byKey.GetValueOrDefault(adapterKey);
    }
}
