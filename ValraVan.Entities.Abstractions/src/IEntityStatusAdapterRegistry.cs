namespace ValraVan.Entities.Abstractions
{
    /// <summary>
    /// Lookup of status adapters by their AdapterKey.
    /// </summary>
    public interface IEntityStatusAdapterRegistry
    {
        /// <summary>Returns the adapter for <paramref name="adapterKey"/>, or null if no adapter is registered under that key.</summary>
        IEntityStatusAdapter? Get(string adapterKey);
    }
}
