namespace ValraVan.SharedKernel;

/// <summary>
/// New entity identifiers: ULIDs, 26 characters, sortable by creation time.
/// </summary>
public static class EntityId
{
    public static string New() => Ulid.NewUlid().ToString();
}
